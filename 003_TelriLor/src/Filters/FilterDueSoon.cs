/*
 * Picks the downloaded, unanswered tickets that are either locate tickets with priority 52 or due
 * within one working day, and returns them a page at a time. Query and QueryTickets both read the
 * index rows in Order order and load each ticket through the database for that row's origin. They
 * count matches to skip earlier pages. Query returns the index rows. QueryTickets returns the
 * loaded tickets, sorted within the page. Total counts matches by running Query as one large page,
 * and GetDaysDue supplies the working-day count used by the due test.
 */
using Polaris;
using Polaris.Data;
using PolarisApi.Tickets;
using SQLite;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelriLor
{
    public class FilterDueSoon : ITicketFilter
    {
        /// <summary>
        /// Used only by GetTicketTotal, which passes this filter back to the manager.
        /// </summary>
        private TicketManager manager;
        public FilterDueSoon()
        {
            manager = new TicketManager();
        }

        /// <summary>
        /// Fixed label with no count; GetTitle puts the count in front, so 3 gives "3 Due Soon".
        /// </summary>
        public string GetTempTitle()
        {
            return "Due Soon";
        }
        public string GetTitle(int total)
        {
            return string.Format("{0} Due Soon", total);
        }

        /// <summary>
        /// Always returns an empty list; paged results come from Query and QueryTickets instead.
        /// </summary>
        public async Task<List<ITicket>> GetTicketPage(int page, int perpage)
        {
            return new List<ITicket>();
        }

        public async Task<int> GetTicketTotal()
        {
            return await manager.GetTicketTotal(this);
        }

        /// <summary>
        /// Counts calendar days from today to the due date, then removes each holiday, Saturday and
        /// Sunday in that span. Both ends are cut to midnight, so the span is a whole number of
        /// days. Example: today Friday, due Monday, no holidays: total is 3, i=0 (Friday) stays,
        /// i=1 Saturday and i=2 Sunday each subtract one, giving 1.
        /// </summary>
        public int GetDaysDue(DateTime _dueby)
        {
            DateTime date1 = _dueby.Date;
            DateTime date2 = DateTime.Now.Date;

            TimeSpan interval = date1 - date2;
            double total = interval.TotalDays;

            double newtotal = total;
            // The loop checks today up to the day before the due date. When the due date is today
            // or past, total is 0 or negative and the loop does not run.
            for(int i = 0; i < total; i++)
            {
                var d = date2.AddDays(i);
                // A holiday that also falls on a weekend is subtracted once only, because the
                // branches are exclusive.
                if(Holidays.IsHoliday(d))
                {
                    newtotal--;
                }

                else if(d.DayOfWeek == DayOfWeek.Saturday)
                {
                    newtotal--;
                }

                else if(d.DayOfWeek == DayOfWeek.Sunday)
                {
                    newtotal--;
                }
            }

            // Overdue tickets come out as 0 rather than a negative count.
            return (int)Math.Max(0, newtotal);
        }

        /// <summary>
        /// Pages the matching index rows without sorting them; on any exception it logs and returns
        /// null.
        /// </summary>
        public async Task<List<TicketIndex>> Query(SQLiteAsyncConnection db, int page, int perpage)
        {
            try
            {
                var tquery = db.Table<TicketIndex>().Where((n) => n.Downloaded == true && n.Responded == false).OrderBy(n => n.Order);

                var retlist = new List<TicketIndex>();
                var list = await tquery.ToListAsync();
                // startN is the 1-based position of the first match wanted. With page=2 and
                // perpage=10 it is 21, so matches 1–20 are counted and skipped and matches 21–30
                // are returned.
                var startN = (page * perpage) + 1;
                int idx = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    TicketIndex tidx = list[i];
                    var ticketdb = await TicketManager.GetDatabase(tidx.Origin);
                    // Each row costs one ticket load, and loading stops as soon as the page is
                    // full.
                    var ticket = await ticketdb.GetTicket(tidx.Index);
                    if (ticket != null)
                    {
                        var locTicket = (ticket as LocateTicket);
                        if (locTicket != null)
                        {
                            // A locate ticket with priority 52 is counted whatever its due date.
                            // Other locate tickets fall through to the due-date test below.
                            if (locTicket.Priority == 52)
                            {
                                idx++;
                                if (idx < startN)
                                {
                                    continue;
                                }

                                retlist.Add(tidx);
                                if (retlist.Count >= perpage)
                                {
                                    break;
                                }
                                // Skips the due-date test so the same ticket is not counted twice.
                                continue;
                            }
                        }

                        int days = GetDaysDue(ticket.DueDate);
                        // A ticket qualifies when it is due within one working day, which includes
                        // today, tomorrow and any overdue ticket.
                        if (days <= 1)
                        {
                            idx++;
                            if (idx >= startN)
                            {
                                retlist.Add(tidx);
                                if (retlist.Count >= perpage)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }

                return retlist;
            }
            catch (Exception e)
            {
                Polaris.Polaris.Log(e, "Could not get page ticket indices...");
            }

            // Reached only after an exception has been logged.
            return null;
        }

        /// <summary>
        /// Sorts in place and returns the same list. Only pairs of locate tickets are ordered: by
        /// priority ascending, then DueBy, then Distance. Any pair involving another ticket type
        /// compares as equal.
        /// </summary>
        public List<ITicket> Sort(List<ITicket> list)
        {
            list.Sort((a, b) =>
            {
                if (a is LocateTicket && b is LocateTicket)
                {
                    LocateTicket o1 = (LocateTicket)a;
                    LocateTicket o2 = (LocateTicket)b;
                    
                    if(o1.Priority != o2.Priority)
                    {
                        return o1.Priority.CompareTo(o2.Priority);
                    }

                    if (o1.DueBy != o2.DueBy)
                    {
                        return o1.DueBy.CompareTo(o2.DueBy);
                    }

                    return o1.Distance.CompareTo(o2.Distance);
                }

                return 0;
            });
            return list;
        }

        /// <summary>
        /// Follows the same selection and page counting as Query but collects the loaded tickets.
        /// The Sort is applied only to the selected page, so ordering across pages still follows
        /// the index Order.
        /// </summary>
        public async Task<List<ITicket>> QueryTickets(SQLiteAsyncConnection db, int page, int perpage)
        {
            try
            {
                var tquery = db.Table<TicketIndex>().Where((n) => n.Downloaded == true && n.Responded == false).OrderBy(n => n.Order);

                var retlist = new List<ITicket>();
                var list = await tquery.ToListAsync();
                var startN = (page * perpage) + 1;
                int idx = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    TicketIndex tidx = list[i];
                    var ticketdb = await TicketManager.GetDatabase(tidx.Origin);
                    var ticket = await ticketdb.GetTicket(tidx.Index);
                    if (ticket != null)
                    {
                        var locTicket = (ticket as LocateTicket);
                        if (locTicket != null)
                        {
                            if (locTicket.Priority == 52)
                            {
                                idx++;
                                if (idx < startN)
                                {
                                    continue;
                                }

                                retlist.Add(ticket);
                                if (retlist.Count >= perpage)
                                {
                                    // Sorts and returns early once the page reaches perpage
                                    // tickets.
                                    return Sort(retlist);
                                }
                                continue;
                            }
                        }

                        var days = GetDaysDue(ticket.DueDate);
                        if (days <= 1)
                        {
                            idx++;
                            if (idx >= startN)
                            {
                                retlist.Add(ticket);
                                if (retlist.Count >= perpage)
                                {
                                    return Sort(retlist);
                                }
                            }
                        }
                    }
                }

                return Sort(retlist);
            }
            catch (Exception e)
            {
                Polaris.Polaris.Log(e, "Could not get page ticket indices...");
            }

            return null;
        }

        /// <summary>
        /// Pages through Query with page 0 and 9999 per page, so the count never exceeds 9999. If
        /// Query returns null, the Count access throws inside the try, and the catch logs it and
        /// returns 0.
        /// </summary>
        public async Task<int> Total(SQLiteAsyncConnection db)
        {
            try
            {
                var list = await Query(db, 0, 9999);
                return list.Count;
            }
            catch (Exception e)
            {
                Polaris.Polaris.Log(e, "Could not get queued ticket indices...");
            }

            return 0;
        }
    }
}
