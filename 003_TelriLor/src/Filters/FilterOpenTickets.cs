/*
 * Selects ticket indices that are downloaded but not yet responded to, orders them by their Order
 * column and pages through them in a SQLite database. Query returns the index rows, and
 * QueryTickets turns each row into a full ticket through the database named by its Origin. Total
 * counts the same set, so all three methods share one predicate. Failures are logged and become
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
    public class FilterOpenTickets : ITicketFilter
    {
        /// <summary>
        /// Created once for each filter; only GetTicketTotal uses it.
        /// </summary>
        private TicketManager manager;

        public FilterOpenTickets()
        {
            this.manager = new TicketManager();
        }

        public string GetTempTitle()
        {
            return "Tickets";
        }

        public string GetTitle(int total)
        {
            return $"{total} Tickets";
        }

        public async Task<List<ITicket>> GetTicketPage(int page, int perpage)
        {
            return new List<ITicket>();
        }

        public async Task<int> GetTicketTotal()
        {
            return await manager.GetTicketTotal();
        }

        /// <summary>
        /// Page is zero-based: page 2 with perpage 25 skips 50 rows and takes the next 25. Returns
        /// null instead of throwing when the query fails.
        /// </summary>
        public async Task<List<TicketIndex>> Query(SQLite.SQLiteAsyncConnection db, int page, int perpage)
        {
            try
            {
                return await db.Table<TicketIndex>().Where(n => n.Downloaded == true && n.Responded == false).OrderBy(n => n.Order).Skip(page * perpage).Take(perpage).ToListAsync();
            }
            catch (Exception e)
            {
                Polaris.Polaris.Log(e, "Could not get page ticket indices...");
            }

            return null;
        }

        public async Task<List<ITicket>> QueryTickets(SQLite.SQLiteAsyncConnection db, int page, int perpage)
        {
            try
            {
                var tidx = db.Table<TicketIndex>().Where(n => n.Downloaded == true && n.Responded == false).OrderBy(n => n.Order).Skip(page * perpage).Take(perpage);
                var ret = new List<ITicket>();

                var tickets = await tidx.ToListAsync();

                foreach(var t in tickets)
                {
                    // Each index can come from a different origin database, so the manager is
                    // looked up for each row, and the result list keeps the Order sequence.
                    var man = await TicketManager.GetDatabase(t.Origin);
                    var ticket = await man.GetTicket(t.Index);
                    ret.Add(ticket);
                }

                return ret;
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
                return await db.Table<TicketIndex>().Where(n => n.Downloaded == true && n.Responded == false).CountAsync();
            }
            catch (Exception e)
            {
                Polaris.Polaris.Log(e, "Could not get queued ticket indices...");
            }

            return 0;
        }
    }
}
