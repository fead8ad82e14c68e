/*
 * Lets the host platform supply file paths and logging through static events.
 */
using System;

namespace Polaris
{
    public static class Polaris
    {
        public static event Func<string, string> OnGetPath;
        public static event Action<string> OnLog;
        public static event Action<Exception, string> OnLogError;

        public static string GetPath(string file)
        {
            // With no handler the name comes back unchanged: "routes.json" stays "routes.json".
            // With several handlers, only the last one's result is used.
            return OnGetPath != null ? OnGetPath(file) : file;
        }

        public static void Log(string message)
        {
            // With no subscriber, the message is dropped.
            OnLog?.Invoke(message);
        }

        public static void Log(Exception ex, string message)
        {
            OnLogError?.Invoke(ex, message);
        }
    }
}
