/*
 * Ticket filter that lists every downloaded ticket index in Order sequence, in zero-based pages.
 * Query returns the index rows, and QueryTickets turns each row into a full ticket by asking
 * TicketManager for that origin's database. Total counts the same rows. All three use the caller's
 * connection and log errors instead of throwing.
 */
using Polaris.Data;
using Polaris.Database;
using PolarisApi.Tickets;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Polaris.Filters
{
    public class FilterAllTickets : ITicketFilter
    {
        private TicketManager manager;

        public FilterAllTickets()
        {
            manager = new TicketManager();
        }

        public string GetTempTitle()
        {
            return $"All Tickets";
        }

        public string GetTitle(int total)
        {
            return $"{total} Tickets";
        }

        /// <summary>
        /// Returns an empty list without reading any data.
        /// </summary>
        public async Task<List<ITicket>> GetTicketPage(int page, int perpage)
        {
            return new List<ITicket>();
        }

        public async Task<int> GetTicketTotal()
        {
            // Comes from the manager, not from this filter's predicate; Total gives the filtered
            // count.
            return await manager.GetTicketTotal();
        }

        public async Task<List<TicketIndex>> Query(SQLiteAsyncConnection db, int page, int perpage)
        {
            try
            {
                // Pages are zero-based: page 2 with perpage 20 skips 40 rows and returns rows 41
                // to 60.
                var tickets = await db.Table<TicketIndex>().Where(n => n.Downloaded==true).OrderBy(n => n.Order).Skip(page * perpage).Take(perpage).ToListAsync();
                return tickets;
            }
            catch (Exception e)
            {
                Polaris.Log(e, "Could not get page ticket indices...");
            }
            // Reached only after a logged error, so null means failure while an empty list means
            // no rows.
            return null;
        }

        public async Task<List<ITicket>> QueryTickets(SQLiteAsyncConnection db, int page, int perpage)
        {
            try
            {
                var tickets = await db.Table<TicketIndex>().Where(n => n.Downloaded==true).OrderBy(n => n.Order).Skip(page * perpage).Take(perpage).ToListAsync();

                var results = new List<ITicket>();
                foreach (var t in tickets)
                {
                    // One database lookup and one ticket read happen per index, in page order.
                    var dbx = await TicketManager.GetDatabase(t.Origin);
                    var ticket = await dbx.GetTicket(t.Index);
                    results.Add(ticket);
                }

                return results;
            }
            catch (Exception e)
            {
                Polaris.Log(e, "Could not get page ticket indices...");
            }
            return null;
        }

        public async Task<int> Total(SQLiteAsyncConnection db)
        {
            try
            {
                var total = await db.Table<TicketIndex>().Where(n => n.Downloaded==true).CountAsync();
                return total;
            }
            catch (Exception e)
            {
                Polaris.Log(e, "Could not get queued ticket indices...");
            }
            return 0;
        }
    }
}
