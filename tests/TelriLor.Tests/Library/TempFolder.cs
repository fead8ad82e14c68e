/*
 * Gives a test its own empty folder under the system temp path and hooks Polaris.OnGetPath, so
 * file names resolve inside it until Dispose removes the handler; the folder stays on disk.
 */
using System;
using System.IO;

namespace TelriLor.Tests
{
    /// <summary>Points Polaris.GetPath at a fresh temporary folder for the duration of a test.</summary>
    public sealed class TempFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "telrilor-" + Guid.NewGuid().ToString("N"));
        private readonly Func<string, string> _getPath;

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
            _getPath = file => System.IO.Path.Combine(Path, file);
            Polaris.Polaris.OnGetPath += _getPath;
        }

        public void Dispose()
        {
            Polaris.Polaris.OnGetPath -= _getPath;
        }
    }
}
