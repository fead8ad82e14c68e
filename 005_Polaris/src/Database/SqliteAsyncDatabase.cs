using SQLite;
using System;
using System.Threading.Tasks;

namespace Polaris.Database
{
    /// <summary>
    /// Each instance holds its own connection, opened on construction.
    /// </summary>
    public class SqliteAsyncDatabase : IDisposable
    {
        protected SQLiteAsyncConnection db;

        public bool Opened { get; set; }
        public string Filename { get; private set; }

        public SqliteAsyncDatabase(string file)
        {
            // OnGetPath must be set before any database is built, or the bare name is used.
            Filename = Polaris.GetPath(file);
            // DateTimes are stored as text, which JulianDay(AttachDate) relies on.
            db = new SQLiteAsyncConnection(Filename, storeDateTimeAsTicks: false);
        }

        // sqlite-net keeps one connection a file for every SQLiteAsyncConnection on it: closing it here would pull it
        // from under another instance still working on the same file, so an instance only lets go of it.
        public Task Close()
        {
            Opened = false;
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
