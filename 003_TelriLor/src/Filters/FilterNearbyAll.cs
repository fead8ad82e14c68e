/*
 * Lists every downloaded, unanswered ticket with no priority or due-date test. Query pages the
 * index rows directly in SQLite by Order. QueryTickets loads every ticket, measures its distance
 * from the current device location, sorts all of them by distance, and then takes the page. Total
 * counts the same rows with a SQL count rather than by loading them.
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
    public class FilterNearbyAll : ITicketFilter
    {
        private TicketManager manager;
        public FilterNearbyAll()
        {
            manager = new TicketManager();
        }

        public string GetTempTitle()
        {
            return "Nearby";
        }
        public string GetTitle(int total)
        {
            return string.Format("{0} Nearby", total);
        }

        /// <summary>
        /// Always returns an empty list.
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
                // Skip and Take are part of the table query, so only the requested page of rows is
                // read.
                var tquery = db.Table<TicketIndex>().Where((n) => n.Downloaded == true && n.Responded == false).OrderBy(n => n.Order).Skip(page * perpage).Take(perpage);
                
                return await tquery.ToListAsync();
            }
            catch (Exception e)
            {
                Polaris.Polaris.Log(e, "Could not get page ticket indices...");
            }

            return null;
        }

        public async Task<List<ITicket>> QueryTickets(SQLiteAsyncConnection db, int page, int perpage)
        {
            try
            {
                // One location fix is reused for every ticket in the list.
                var loc = await LocationManager.GetLocation();

                var tquery = db.Table<TicketIndex>().Where((n) => n.Downloaded == true && n.Responded == false).OrderBy(n => n.Order);
                
                var retlist = new List<ITicket>();
                var list = await tquery.ToListAsync();
                foreach(TicketIndex tidx in list)
                {
                    var ticketdb = await TicketManager.GetDatabase(tidx.Origin);
                    var ticket = await ticketdb.GetTicket(tidx.Index);

                    var lat1 = loc.Latitude;
                    var lon1 = loc.Longitude;
                    var lat2 = ticket.Latitude;
                    var lon2 = ticket.Longitude;
                    ticket.Distance = MathUtil.distance(lat1, lon1, lat2, lon2, 'M');

                    retlist.Add(ticket);
                }

                // The distance sort runs over all tickets before paging, so nearer tickets always
                // land on earlier pages.
                retlist.Sort((a, b) => { return a.Distance.CompareTo(b.Distance); });

                // page 0 with 25 per page returns the 25 nearest tickets.
                return retlist.Skip(page * perpage).Take(perpage).ToList();
            }
            catch (Exception e)
            {
                Polaris.Polaris.Log(e, "Could not get page ticket indices...");
            }

            return null;
        }

        public async Task<int> Total(SQLiteAsyncConnection db)
        {
            try
            {
                // Uses the same Downloaded/Responded condition as the queries, so the total
                // matches the number of rows Query can page through.
                return await db.Table<TicketIndex>().Where((n) => n.Downloaded == true && n.Responded == false).CountAsync();
            }
            catch (Exception e)
            {
                Polaris.Polaris.Log(e, "Could not get queued ticket indices...");
            }

            return 0;
        }
    }
}
