/*
 * Wraps an SQLite table for one IGeneralData type T with get, query, insert, update and delete
 * operations. Opening is lazy: every operation except Query calls Open when Opened is false.
 * CloseDatabase clears the flag, so the next operation runs Open again.
 */
using Polaris.Data;
using SQLite;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq.Expressions;

namespace Polaris.Database
{
    public class GeneralDatabase<T> : SqliteAsyncDatabase where T: IGeneralData, new()
    {
        public GeneralDatabase(string file) : base(file)
        {
        }

        public async Task Open()
        {
            await db.CreateTableAsync<T>().ContinueWith(results =>
            {
                // Rethrows a table-creation failure, which skips the message and Opened and faults
                // the awaited task.
                results.GetAwaiter().GetResult();
                Console.WriteLine($"Table created for database '{Filename}'");
                Opened = true;
            });
        }

        public async Task<T> Get(long id)
        {
            if (!Opened) await Open();
            // Yields the default value of T when no row has this ID.
            var item = await db.Table<T>().Where(n => n.ID == id).FirstOrDefaultAsync();
            return item;
        }

        public async Task<List<T>> GetAll()
        {
            if (!Opened) await Open();
            var items = await db.Table<T>().ToListAsync();
            return items;
        }

        public async Task<List<T>> GetWhere(Expression <Func<T, bool>> exp)
        {
            if (!Opened) await Open();
            var all = await db.Table<T>().Where(exp).ToListAsync();
            return all;
        }

        /// <summary>
        /// Does not call Open first, so the table has to exist already when this query runs.
        /// </summary>
        public AsyncTableQuery<T> Query()
        {
            return db.Table<T>();
        }

        public async Task Insert(T t)
        {
            if (!Opened) await Open();
            // A null item is ignored, but only after the table has been opened.
            if (t == null) return;

            await db.InsertAsync(t);
        }

        public async Task Update(T t)
        {
            if (!Opened) await Open();
            if (t == null) return;

            await db.UpdateAsync(t);
        }

        public async Task Delete(T t)
        {
            if (!Opened) await Open();
            if (t == null) return;

            await db.DeleteAsync(t);
        }

        public async Task DeleteAll()
        {
            if (!Opened) await Open();
            await db.DeleteAllAsync<T>();
        }

        public async Task CloseDatabase()
        {
            if (Opened)
                await db.CloseAsync();
            this.Opened = false;
        }
    }
}
