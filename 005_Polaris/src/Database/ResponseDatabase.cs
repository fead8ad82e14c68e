/*
 * Stores responses of one concrete type T in a SQLite table, using the async connection and Opened
 * flag inherited from SqliteAsyncDatabase. Every data method first awaits CreateTableIfNotExists,
 * so the table exists even when the instance was built with the non-creating constructor. Writes,
 * updates and deletes accept the interface type but silently ignore objects that are not T. Read
 * and insert failures are written to the console and swallowed, while update and delete let
 * exceptions reach the caller.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

using PolarisApi.Responses;

using SQLite;

namespace Polaris.Database
{
    public class ResponseDatabase<T> : SqliteAsyncDatabase, IResponseDatabase where T : IResponse, new()
    {
        /// <summary>
        /// Blocks on table creation, so this overload returns with the table ready; the
        /// two-argument overload skips that and expects the caller to await Setup.
        /// </summary>
        public ResponseDatabase(string file): base(file)
        {
            this.CreateTableIfNotExists().Wait();
        }

        public ResponseDatabase(string file, bool async) : base(file)
        {

        }

        public async Task<IResponseDatabase> Setup() {
            await this.CreateTableIfNotExists();
            return this;
        }

        /// <summary>
        /// The continuation never reads the task's result, so a failed creation leaves Opened
        /// unchanged and the await still completes without throwing.
        /// </summary>
        public async Task CreateTableIfNotExists() {
            await db.CreateTableAsync<T>().ContinueWith(results => {
                if (results.Status == TaskStatus.RanToCompletion) {
                    Opened = true;
                }
            });
        }

        public async Task<IResponse> GetResponse(long id) {
            try {
                await this.CreateTableIfNotExists();
                return await db.Table<T>().Where(n => n.ID == id).FirstOrDefaultAsync();
            } catch (Exception ex) {
                Console.WriteLine(ex.Message);
            }
            // Reached only after an exception; for a reference type T this is null, the same value
            // a lookup gives when no row matches.
            return default(T);
        }

        public async Task WriteResponse(IResponse t) {
            try {
                if (!(t is T))
                    return;

                await this.CreateTableIfNotExists();
                await db.InsertAsync((T)t);
            } catch (Exception ex) {
                Console.WriteLine(ex.Message);
            }
        }

        public async Task UpdateResponse(IResponse t) {
            if (!(t is T))
                return;

            await this.CreateTableIfNotExists();
            await db.UpdateAsync(t);
        }

        public async Task DeleteResponse(IResponse t) {
            if (!(t is T))
                return;

            await this.CreateTableIfNotExists();
            await db.DeleteAsync(t);
        }

        public async Task<List<IResponse>> GetResponsesForTicket(long ticketID) {
            return new List<IResponse>();
        }

        public async Task FlushDeletedAttachments() {
            await this.CreateTableIfNotExists();
            var totest = await db.QueryAsync<T>("SELECT * FROM Files WHERE Deleted>0 AND Uploaded>0");
            foreach (T tt in totest) {
                await this.DeleteResponse(tt);
            }
        }

        public async Task<List<IResponse>> GetAll() {
            await this.CreateTableIfNotExists();
            return (await db.Table<T>().ToListAsync()).ConvertAll<IResponse>(TtoIResp);
        }
        public static IResponse TtoIResp(T pf) {
            return pf as IResponse;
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
    }
}
