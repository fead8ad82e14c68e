/*
 * Finds open tickets, meaning downloaded and not responded to, whose ticket number, street, county
 * or route contains one of the given search terms regardless of case, and pages through the
 * matches. Matching needs the full ticket, so Query and QueryTickets load every open index in
 * Order sequence. They fetch each ticket from its origin database and count matches until the
 * wanted page is filled. Query yields index rows, and QueryTickets yields the tickets sorted by
 * priority and due time. Total reuses Query to count matches, and errors are logged and become
 * null or zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Polaris;
using Polaris.Data;
using PolarisApi.Tickets;

namespace TelriLor
{
    public class FilterSearch : ITicketFilter
    {
        private TicketManager manager;

        /// <summary>
        /// Search terms. A null or whitespace term is ignored, and a ticket matches if any nonblank
        /// term is found in its field.
        /// </summary>
        public String Ticket { get; set; }
        public String Address { get; set; }
        public String County { get; set; }
        public String Route { get; set; }

        public string GetTempTitle()
        {
            return "Filtered";
        }

        public string GetTitle(int total)
        {
            return $"{total} Filtered";
        }

        public FilterSearch(String ticket, String address, String county, String route)
        {
            this.manager = new TicketManager();
            this.Ticket = ticket;
            this.Address = address;
            this.County = county;
            this.Route = route;
        }

        public async Task<List<ITicket>> GetTicketPage(int page, int perpage)
        {
            return new List<ITicket>();
        }

        public async Task<int> GetTicketTotal()
        {
            // Hands this filter itself to the manager, unlike the open-tickets filter, which calls
            // the parameterless overload.
            return await manager.GetTicketTotal(this);
        }

        public async Task<List<TicketIndex>> Query(SQLite.SQLiteAsyncConnection db, int page, int perpage)
        {
            try
            {
                var tidx = db.Table<TicketIndex>().Where(n => n.Downloaded == true && n.Responded == false).OrderBy(n => n.Order);
                var retlist = new List<TicketIndex>();
                var tickets = await tidx.ToListAsync();

                // startN is the 1-based position of the first match on the requested page: page 2
                // with perpage 10 gives 21, so the first 20 matches are counted but skipped and
                // matches 21 to 30 are returned.
                var startN = page * perpage + 1;
                var idx = 0;
                for(var i = 0; i < tickets.Count; i++)
                {
                    var tindex = tickets[i];

                    var man = await TicketManager.GetDatabase(tindex.Origin);
                    var ticket = await man.GetTicket(tindex.Index);
                    // An index whose ticket can't be loaded is skipped and doesn't count toward
                    // the page position.
                    if (ticket != null)
                    {
                        var matches = false;
                        // Only LocateTicket instances can match; any other ticket type leaves
                        // matches false, and if every term is blank nothing matches at all.
                        if (ticket is LocateTicket)
                        {
                            var locTicket = (LocateTicket)ticket;

                            // Both sides are upper-cased so the Contains test ignores case; later
                            // checks can only set matches, never clear it.
                            if (!String.IsNullOrWhiteSpace(this.Ticket) && locTicket.Ticket.ToUpper().Contains(this.Ticket.ToUpper()))
                            {
                                matches = true;
                            }

                            if (!String.IsNullOrWhiteSpace(this.Address) && locTicket.Street.ToUpper().Contains(this.Address.ToUpper()))
                            {
                                matches = true;
                            }

                            if (!String.IsNullOrWhiteSpace(this.County) && locTicket.Cnty.ToUpper().Contains(this.County.ToUpper()))
                            {
                                matches = true;
                            }

                            if (!String.IsNullOrWhiteSpace(this.Route) && locTicket.Route.ToUpper().Contains(this.Route.ToUpper()))
                            {
                                matches = true;
                            }
                        }

                        if (matches)
                        {
                            idx++;

                            if (idx >= startN)
                            {
                                retlist.Add(tindex);

                                // Stops scanning as soon as the page is full, so later indices
                                // aren't fetched.
                                if (retlist.Count >= perpage)
                                {
                                    return retlist;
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

            return null;
        }

        /// <summary>
        /// Sorts in place by Priority, then by DueBy when priorities are equal, and returns the
        /// same list. Pairs that aren't both LocateTicket compare as equal, though QueryTickets
        /// only passes LocateTicket matches.
        /// </summary>
        public List<ITicket> Sort(List<ITicket> list)
        {
            list.Sort(delegate (ITicket a, ITicket b)
            {
                if (a is LocateTicket && b is LocateTicket)
                {
                    var l1 = (LocateTicket)a;
                    var l2 = (LocateTicket)b;

                    if (l1.Priority != l2.Priority)
                    {
                        return l1.Priority.CompareTo(l2.Priority);
                    }

                    return l1.DueBy.CompareTo(l2.DueBy);
                }

                return 0;
            });

            return list;
        }

        /// <summary>
        /// Uses the same match and paging rules as Query but collects the tickets themselves. The
        /// page is picked in Order sequence first and only then reordered by Sort, so sorting never
        /// moves a ticket between pages.
        /// </summary>
        public async Task<List<ITicket>> QueryTickets(SQLite.SQLiteAsyncConnection db, int page, int perpage)
        {
            try
            {
                var tidx = db.Table<TicketIndex>().Where(n => n.Downloaded == true && n.Responded == false).OrderBy(n => n.Order);
                var retlist = new List<ITicket>();
                var tickets = await tidx.ToListAsync();

                var startN = page * perpage + 1;
                var idx = 0;
                for (var i = 0; i < tickets.Count; i++)
                {
                    var tindex = tickets[i];

                    var man = await TicketManager.GetDatabase(tindex.Origin);
                    var ticket = await man.GetTicket(tindex.Index);
                    if (ticket != null)
                    {
                        var matches = false;
                        if(ticket is LocateTicket)
                        {
                            var locTicket = (LocateTicket)ticket;

                            if(!String.IsNullOrWhiteSpace(this.Ticket) && locTicket.Ticket.ToUpper().Contains(this.Ticket.ToUpper()))
                            {
                                matches = true;
                            }

                            if (!String.IsNullOrWhiteSpace(this.Address) && locTicket.Street.ToUpper().Contains(this.Address.ToUpper()))
                            {
                                matches = true;
                            }

                            if (!String.IsNullOrWhiteSpace(this.County) && locTicket.Cnty.ToUpper().Contains(this.County.ToUpper()))
                            {
                                matches = true;
                            }

                            if (!String.IsNullOrWhiteSpace(this.Route) && locTicket.Route.ToUpper().Contains(this.Route.ToUpper()))
                            {
                                matches = true;
                            }
                        }

                        if (matches)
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

        public async Task<int> Total(SQLite.SQLiteAsyncConnection db)
        {
            try
            {
                // Counts matches by asking Query for page 0 with a page size of 9999, so the count
                // stops at 9999. If Query returns null, reading Count throws and the catch below
                // yields 0.
                return (await Query(db, 0, 9999)).Count;
            }
            catch (Exception e)
            {
                Polaris.Polaris.Log(e, "Could not get queued ticket indices...");
            }

            return 0;
        }
    }
}
