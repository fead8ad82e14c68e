/*
 * Keeps tickets of one concrete BaseTicket subtype T in a SQLite table over the inherited async
 * connection. Each operation first ensures the table exists, and objects not of type T are ignored
 * on write. Only lookups and closing catch and log exceptions.
 */
using System;
using System.Threading.Tasks;
using System.Linq;

using PolarisApi.Tickets;

using SQLite;

namespace Polaris.Database {
    public class TicketDatabase<T> : SqliteAsyncDatabase, ITicketDatabase where T : BaseTicket, new() {
        public TicketDatabase(string file) : base(file) {
            this.CreateTableIfNotExists().Wait();
        }

        public TicketDatabase(string file, bool async) : base(file) { }

        public async Task<ITicketDatabase> Setup() {
            await this.CreateTableIfNotExists();
            return this;
        }

        public async Task CreateTableIfNotExists() {
            await db.CreateTableAsync<T>().ContinueWith(results => {
                if (results.Status == TaskStatus.RanToCompletion) {
                    Opened = true;
                }
            });
        }

        public async Task<ITicket> GetTicket(long id) {
            try {
                await this.CreateTableIfNotExists();
                return await db.Table<T>().Where(n => n.ID == id).FirstOrDefaultAsync();
            } catch (Exception ex) {
                Console.WriteLine(ex.Message);
            }
            return null;
        }

        public async Task WriteTicket(ITicket t) {
            if (!(t is T))
                return;

            await this.CreateTableIfNotExists();
            // Insert-or-replace, so writing a ticket whose primary key already exists overwrites
            // the stored row instead of failing.
            await db.InsertOrReplaceAsync((T)t);
        }

        public async Task DeleteTicket(long id) {
            await this.CreateTableIfNotExists();
            await db.DeleteAsync<T>(id);
        }

        public async Task CloseDatabase() {
            try {
                if (Opened) {
                    await db.CloseAsync();
                }
            } catch (Exception ex) {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Returns the raw table query without ensuring the table exists, so call Setup or use the
        /// creating constructor first.
        /// </summary>
        public AsyncTableQuery<T> Query() {
            return db.Table<T>();
        }

    }
}
