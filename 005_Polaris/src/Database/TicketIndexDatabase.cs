/*
 * Maintains a SQLite index of tickets, keyed by Index and Origin, that tracks whether each ticket
 * is downloaded or flagged and its display Order. The constructor does not create the table; every
 * method awaits CreateTableIfNotExists first, and Initialize does only that. Rows split into a
 * queue of not-yet-downloaded entries and the downloaded set used for paging and totals. Filtered
 * paging and counting are handed to an ITicketFilter along with the open connection. Most read
 * failures are logged and turned into null or 0.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

using Polaris.Data;

using PolarisApi.Tickets;

using SQLite;

namespace Polaris.Database
{
    public class TicketIndexDatabase : SqliteAsyncDatabase
    {
        public TicketIndexDatabase(string filename) : base(filename)
        {
        }

        public async Task CreateTableIfNotExists() {
            await db.CreateTableAsync<TicketIndex>().ContinueWith(results => {
                if (results.Status == TaskStatus.RanToCompletion) {
                    Opened = true;
                }
            });
        }


        public async Task Initialize()
        {
            await CreateTableIfNotExists();
        }

        public async Task<TicketIndex> Get(long id)
        {
            await this.CreateTableIfNotExists();
            // Matches on the Index column, not on any ID field, and yields null when nothing
            // matches.
            return await db.Table<TicketIndex>().Where(n => n.Index == id).FirstOrDefaultAsync();
        }

        public async Task<TicketIndex> Get(string origin, long ticketId) {
            await this.CreateTableIfNotExists();
            // Fetches every row with this Index, then compares origins ignoring case and
            // surrounding spaces, so " web " matches "WEB"; the first match wins.
            List<TicketIndex> query = await db.Table<TicketIndex>().Where(n => n.Index == ticketId).ToListAsync();
            foreach (TicketIndex ti in query) {
                if (ti.Origin.ToUpper().Trim() == origin.ToUpper().Trim())
                    return ti;
            }
            return null;
        }

        public async Task<List<TicketIndex>> GetAll()
        {
            await this.CreateTableIfNotExists();
            return  await db.Table<TicketIndex>().ToListAsync();
        }

        public async Task FlagAll()
        {
            await this.CreateTableIfNotExists();
            // The raw SQL names the table TicketIndices, so it depends on TicketIndex mapping to
            // that table name. Together with DeleteFlagged, this removes every row whose Flagged
            // was not reset between the two calls.
            await db.ExecuteAsync("UPDATE TicketIndices SET Flagged=1");
        }

        public async Task DeleteFlagged()
        {
            await this.CreateTableIfNotExists();
            await db.ExecuteAsync("DELETE FROM TicketIndices WHERE Flagged=1");
        }

        public async Task<List<TicketIndex>> GetFlagged()
        {
            try {
                await this.CreateTableIfNotExists();
                return await db.Table<TicketIndex>().Where(n => n.Flagged).ToListAsync();
            } catch (Exception ex) {
                Polaris.Log(ex, $"Could not get queued ticket indices...");
            }
            return null;
        }


        public async Task<List<TicketIndex>> GetQueued(int max = 9999)
        {
            try
            {
                await this.CreateTableIfNotExists();
                // max defaults to 9999 rows; no OrderBy is applied, so the rows come back in
                // whatever order SQLite returns them.
                return await db.Table<TicketIndex>().Where(n => !n.Downloaded).Take(max).ToListAsync();
            } catch (Exception ex) {
                Polaris.Log(ex, $"Could not get queued ticket indices...");
            }
            return null;
        }

        public async Task<List<TicketIndex>> GetPage(int page, int perpage)
        {
            try
            {
                await this.CreateTableIfNotExists();
                // Returns only downloaded rows, sorted by Order. page is zero-based, so page 2
                // with perpage 20 skips 40 rows and returns rows 41 to 60.
                return await db.Table<TicketIndex>().Where(n => n.Downloaded).OrderBy(n => n.Order).Skip(page * perpage).Take(perpage).ToListAsync();
            } catch (Exception ex) {
                Polaris.Log(ex, $"Could not get page ticket indices...");
            }
            return null;
        }

        public async Task<List<TicketIndex>> GetPage(int page, int perpage, ITicketFilter filter)
        {
            try
            {
                await this.CreateTableIfNotExists();
                return await filter.Query(db, page, perpage);
            } catch (Exception ex) {
                Polaris.Log(ex, $"Could not get page ticket indices...");
            }
            return null;
        }


        public async Task<List<ITicket>> GetTickets(ITicketFilter filter) {
            try {
                await this.CreateTableIfNotExists();
                // Page 0 with int.MaxValue as the page size asks the filter for every matching
                // ticket in one page.
                return await filter.QueryTickets(db, 0, int.MaxValue);
            } catch (Exception ex) {
                Polaris.Log(ex, $"Could not get page tickets...");
            }
            return null;
        }

        public async Task<List<ITicket>> GetPageTickets(int page, int perpage, ITicketFilter filter) {
            try {
                await this.CreateTableIfNotExists();
                return await filter.QueryTickets(db, page, perpage);
            } catch (Exception ex) {
                Polaris.Log(ex, $"Could not get page tickets...");
            }
            return null;
        }

        public async Task<int> GetTotal(ITicketFilter filter)
        {
            try
            {
                await this.CreateTableIfNotExists();
                return await filter.Total(db);
            } catch (Exception ex) {
                Polaris.Log(ex, $"Could not get queued ticket indices...");
            }
            // A failure and an empty result both give 0, so callers cannot tell them apart.
            return 0;
        }

        public async Task<int> GetTotal()
        {
            try
            {
                await this.CreateTableIfNotExists();
                // Counts downloaded rows only; GetQueueCount counts the rest, so the two add up to
                // the whole table.
                return await db.Table<TicketIndex>().Where(n => n.Downloaded).CountAsync();
            } catch (Exception ex) {
                Polaris.Log(ex, $"Could not get queued ticket indices...");
            }
            return 0;
        }

        public async Task<int> GetQueueCount()
        {
            try
            {
                await this.CreateTableIfNotExists();
                return await db.Table<TicketIndex>().Where(n => !n.Downloaded).CountAsync();
            } catch (Exception ex) {
                Polaris.Log(ex, $"Could not get queue count...");
            }
            return 0;
        }

        // insert or update..
        public async Task Update(TicketIndex ti)
        {
            await this.CreateTableIfNotExists();
            // InsertOrReplaceAsync returns the affected row count, so the same message is printed
            // whether a row was added or replaced; a count of 0 is logged.
            if ((await db.InsertOrReplaceAsync(ti)) > 0) {
                Console.WriteLine("Inserted record");
            } else {
                Polaris.Log($"Could not update ticket index.");
            }
        }

        // insert only
        public async Task<bool> Insert(TicketIndex ti) {
            await this.CreateTableIfNotExists();
            // Any existing row with the same Index, whatever its Origin, makes this return false
            // without writing.
            if ((await db.Table<TicketIndex>().Where(n => n.Index == ti.Index).CountAsync()) > 0) {
                // already exists..
                return false;
            } else {
                if ((await db.InsertAsync(ti)) > 0) {
                    Console.WriteLine("Inserted record");
                    return true;
                } else {
                    Polaris.Log($"Could not update ticket index.");
                }
            }
            return false;
        }
    }
}
