using SQLite;
using System;
using System.Threading.Tasks;

namespace Polaris.Database
{
    public class SqliteAsyncDatabase : IDisposable
    {
        protected SQLiteAsyncConnection db;

        public bool Opened { get; set; }
        public string Filename { get; private set; }

        public SqliteAsyncDatabase(string file)
        {
            Filename = Polaris.GetPath(file);
            db = new SQLiteAsyncConnection(Filename, storeDateTimeAsTicks: false);
        }

        public async Task Close()
        {
            await db.CloseAsync().ConfigureAwait(false);
            Opened = false;
        }

        public void Dispose()
        {
            Close().Wait();
        }
    }
}
