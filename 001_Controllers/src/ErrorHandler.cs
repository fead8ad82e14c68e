/*
 * Forwards errors to whatever handlers subscribe to LogError. With no subscribers, Log does
 * nothing.
 */
using System;
using System.Net.Http;

namespace QuataNex {
    public static class ErrorHandler {
        public delegate void LogErrorHandler(Exception ex, string message);
        public static event LogErrorHandler LogError;

        public static void Log(Exception ex, string message = "") {
            if (LogError != null) LogError(ex, message);
        }
    }
}
