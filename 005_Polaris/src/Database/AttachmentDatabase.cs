/*
 * Stores attachments of one concrete type T in SQLite and answers per-ticket and upload-queue
 * queries through IAttachmentDatabase. Every public operation first awaits CreateTableIfNotExists,
 * which sets Opened once the table exists. That lets the instance work whether it was built with
 * the blocking constructor or with the async one followed by Setup. Deletion happens in two steps:
 * RemoveAttachmentsForTicket flags rows, and FlushDeletedAttachments later removes flagged rows
 * that are already uploaded, along with their files when asked.
 */
using PolarisApi.Attachments;
using SQLite;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace Polaris.Database
{
    public class AttachmentDatabase<T>: SqliteAsyncDatabase, IAttachmentDatabase where T : IAttachment, new()
    {
        public AttachmentDatabase(string file) : base(file)
        {
            // Blocks until the table exists, so the object is ready when the constructor returns.
            CreateTableIfNotExists().Wait();
        }

        /// <summary>
        /// Skips table creation; callers await Setup or rely on the table check each operation
        /// makes.
        /// </summary>
        public AttachmentDatabase(string file, bool async) : base(file)
        {
            
        }

        public async Task<IAttachmentDatabase> Setup()
        {
            await CreateTableIfNotExists();
            return this;
        }

        public async Task CreateTableIfNotExists()
        {
            // On failure the continuation rethrows the task's exception, so the awaited task
            // faults and Opened stays unset.
            await db.CreateTableAsync<T>().ContinueWith(results =>
            {
                if (results.Status == TaskStatus.RanToCompletion)
                    Opened = true;
                else
                    results.GetAwaiter().GetResult();
            });
        }

        public async Task<IAttachment> GetAttachment(long id)
        {
            await CreateTableIfNotExists();
            var a = await db.Table<T>().Where(n => n.AttachmentID == id).FirstOrDefaultAsync();
            return a;
        }

        public async Task WriteAttachment(IAttachment t)
        {
            // Attachments of another implementation, and null, are ignored without error.
            if(!(t is T))
            {
                return;
            }
            await CreateTableIfNotExists();
            var f = (T)t;
            await db.InsertAsync(f);
        }

        public async Task UpdateAttachment(IAttachment t)
        {
            if (!(t is T))
            {
                return;
            }
            await CreateTableIfNotExists();
            var f = (T)t;
            await db.UpdateAsync(f);
        }

        public async Task DeleteAttachment(IAttachment t)
        {
            if (!(t is T))
            {
                return;
            }
            await CreateTableIfNotExists();
            var f = (T)t;
            await db.DeleteAsync(f);
        }

        public async Task FlushDeletedAttachments()
        {
            await CreateTableIfNotExists();

            // Only rows that are both flagged deleted and already uploaded are flushed; a row with
            // a blank Filename stays in the table.
            var all = await db.QueryAsync<T>("SELECT * FROM Files WHERE Deleted>0 AND Uploaded>0");
            foreach (var item in all)
            {
                if (!string.IsNullOrWhiteSpace(item.Filename))
                {
                    // The file on disk is removed only when ShouldDelete is set, but the row is
                    // deleted either way.
                    if (item.ShouldDelete)
                    {
                        if (System.IO.File.Exists(item.Filename))
                        {
                            System.IO.File.Delete(item.Filename);
                        }
                    }
                    await DeleteAttachment(item);
                }
            }

        }

        public async Task RemoveAttachmentsForTicket(long ticketID)
        {
            await CreateTableIfNotExists();

            // Soft delete: the rows stay until FlushDeletedAttachments finds them uploaded.
            await db.ExecuteAsync($"UPDATE Files SET Deleted=1 WHERE TicketID=?", ticketID);

        }

        public async Task DeleteOldAttachments()
        {
            await CreateTableIfNotExists();

            // Removes rows whose AttachDate is more than 30 days before now, compared as Julian
            // day numbers.
            await db.QueryAsync<T>("DELETE FROM Files WHERE (JulianDay('now') - JulianDay(AttachDate)) > 30");
        }

        public async Task<bool> TicketHasAttachments(long ticketID)
        {
            await CreateTableIfNotExists();

            // Loads every matching row and reports whether any came back.
            var atts = await db.QueryAsync<T>("SELECT * FROM Files WHERE TicketID=? ORDER BY AttachDate DESC", ticketID);
            return atts.Count > 0;
        }

        public async Task<List<IAttachment>> GetAttachmentsForTicket(long ticketID)
        {
            await CreateTableIfNotExists();
            return (await db.QueryAsync<T>("SELECT * FROM Files WHERE TicketID=? ORDER BY AttachDate DESC", ticketID)).Cast<IAttachment>().ToList();
        }

        public async Task<List<IAttachment>> GetAttachments(int maxCount = 0)
        {
            await CreateTableIfNotExists();
            // A maxCount of 0 or less gives no limit; a maxCount of 5 appends " LIMIT 5" to the
            // query.
            var mc = "";
            if (maxCount > 0)
            {
                mc = $" LIMIT {maxCount}";
            }
            // Returns attachments not yet uploaded, meaning Uploaded is 0 or NULL.
            return (await db.QueryAsync<T>($"SELECT * FROM Files WHERE Uploaded=0 OR Uploaded IS NULL{mc}")).Cast<IAttachment>().ToList();
        }

        public async Task CloseDatabase()
        {
            try
            {
                // Errors while closing are written to the console instead of thrown, and Opened
                // keeps its value.
                if (Opened)
                {
                    await db.CloseAsync();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

    }
}
