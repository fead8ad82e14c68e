using System;
using System.Threading.Tasks;

namespace TelriLor
{
    public static class AsyncHelpers
    {
        /// <summary>
        /// Runs an async method to completion from synchronous code, off the calling (UI) thread.
        /// </summary>
        public static T RunSync<T>(Func<Task<T>> func)
        {
            // Task.Run starts func on the thread pool, so its awaits do not need the blocked
            // caller's thread.
            return Task.Run(func).GetAwaiter().GetResult();
        }
    }
}
