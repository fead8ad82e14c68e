/*
 * Contract for logging plain messages, errors, and exceptions paired with message text.
 */
using System;

namespace TelriLor
{
    public interface ILogService
    {
        void Log(string message);
        void LogError(string message);
        void LogException(Exception ex, string message);
    }
}
