/*
 * Picks the downloaded, unanswered tickets that are either locate tickets with priority 52 or due
 * in under five days, and records each ticket's distance from the device's current location. Query
 * pages index rows in stored Order order, counting matches the same way as the due-soon filter.
 * QueryTickets gathers every match, sorts by priority and then distance, and only then takes the
 * page. So the two methods can place the same ticket on different pages. Total counts by running
 * Query with one page of up to 9999.
 */
using Polaris;
using Polaris.Data;
using PolarisApi.Tickets;
using SQLite;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TelriLor
{
    public class FilterNearby : ITicketFilter
    {
        private TicketManager manager;
        public FilterNearby()
        {
            manager = new TicketManager();
        }

        public string GetTempTitle()
        {
            // Fixed label with no count; GetTitle with 4 gives "4 Nearby".
            return "Nearby";
        }
        public string GetTitle(int total)
        {
            return string.Format("{0} Nearby", total);
        }

        /// <summary>
        /// Always returns an empty list; paging goes through Query and QueryTickets.
        /// </summary>
        public async Task<List<ITicket>> GetTicketPage(int page, int perpage)
        {
            return new List<ITicket>();
        }

        public async Task<int> GetTicketTotal()
        {
            return await manager.GetTicketTotal(this);
        }

        public async Task<List<TicketIndex>> Query(SQLiteAsyncConnection db, int page, int perpage)
        {
            try
            {
                // The location is read once per call and reused for every ticket's distance.
                var loc = await LocationManager.GetLocation();

                var tquery = db.Table<TicketIndex>().Where((n) => n.Downloaded == true && n.Responded == false).OrderBy(n => n.Order);

                var retlist = new List<TicketIndex>();
                var list = await tquery.ToListAsync();
                // 1-based position of the first wanted match; page=1, perpage=20 gives 21, so the
                // first 20 matches are skipped.
                var startN = (page * perpage) + 1;
                int idx = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    TicketIndex tidx = list[i];
                    var ticketdb = await TicketManager.GetDatabase(tidx.Origin);
                    var ticket = await ticketdb.GetTicket(tidx.Index);
                    if (ticket != null)
                    {
                        var lat1 = loc.Latitude;
                        var lon1 = loc.Longitude;
                        var lat2 = ticket.Latitude;
                        var lon2 = ticket.Longitude;
                        // Stores the distance on the loaded ticket object; the 'M' argument picks
                        // the unit used by MathUtil.distance.
                        ticket.Distance = MathUtil.distance(lat1, lon1, lat2, lon2, 'M');

                        var locTicket = (ticket as LocateTicket);
                        if (locTicket != null)
                        {
                            // A priority 52 locate ticket counts regardless of due date, then
                            // skips the due test so it is not counted twice.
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
                                continue;
                            }
                        }

                        // Uses raw clock time rather than working days. A ticket due in 4.5 days
                        // passes, one due in 5.2 does not, and overdue tickets give a negative
                        // span and always pass.
                        var days = ticket.DueDate - DateTime.Now;
                        if (days.TotalDays < 5)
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

            // Returned only after an exception has been logged.
            return null;
        }

        /// <summary>
        /// Unlike Query, this method loads and keeps every match before paging, so the sort by
        /// distance applies across all pages.
        /// </summary>
        public async Task<List<ITicket>> QueryTickets(SQLiteAsyncConnection db, int page, int perpage)
        {
            try
            {
                var loc = await LocationManager.GetLocation();

                var tquery = db.Table<TicketIndex>().Where((n) => n.Downloaded == true && n.Responded == false).OrderBy(n => n.Order);

                var retlist = new List<ITicket>();
                var list = await tquery.ToListAsync();
                for (int i = 0; i < list.Count; i++)
                {
                    TicketIndex tidx = list[i];
                    var ticketdb = await TicketManager.GetDatabase(tidx.Origin);
                    var ticket = await ticketdb.GetTicket(tidx.Index);
                    if (ticket != null)
                    {
                        var lat1 = loc.Latitude;
                        var lon1 = loc.Longitude;
                        var lat2 = ticket.Latitude;
                        var lon2 = ticket.Longitude;
                        ticket.Distance = MathUtil.distance(lat1, lon1, lat2, lon2, 'M');

                        var locTicket = (ticket as LocateTicket);
                        if (locTicket != null)
                        {
                            if (locTicket.Priority == 52)
                            {
                                // Priority 52 locate tickets are added without the due test;
                                // continue stops a second add below.
                                retlist.Add(ticket);
                                continue;
                            }
                        }

                        var days = ticket.DueDate - DateTime.Now;
                        if (days.TotalDays < 5)
                        {
                            retlist.Add(ticket);
                        }
                    }
                }

                // Sorts the full match list, then skips page*perpage items and takes perpage.
                // Example: page 2 with 10 per page returns sorted items 21–30.
                return Sort(retlist).Skip(page * perpage).Take(perpage).ToList();
            }
            catch (Exception e)
            {
                Polaris.Polaris.Log(e, "Could not get page ticket indices...");
            }

            return null;
        }

        /// <summary>
        /// Sorts in place: locate-ticket pairs by priority ascending, then by distance. Pairs
        /// involving other ticket types compare equal.
        /// </summary>
        public List<ITicket> Sort(List<ITicket> list)
        {
            list.Sort((a, b) =>
            {
                if(a is LocateTicket && b is LocateTicket)
                {
                    LocateTicket o1 = (LocateTicket)a;
                    LocateTicket o2 = (LocateTicket)b;

                    if (o1.Priority != o2.Priority)
                    {
                        return o1.Priority.CompareTo(o2.Priority);
                    }

                    return o1.Distance.CompareTo(o2.Distance);
                }

                return 0;
            });
            return list;
        }

        public async Task<int> Total(SQLiteAsyncConnection db)
        {
            try
            {
                // Counts via Query with one page of 9999. A null from Query throws on Count, and
                // the catch turns it into 0.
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
