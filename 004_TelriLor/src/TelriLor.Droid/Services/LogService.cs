/*
 * Registered with the Xamarin.Forms DependencyService as the Android ILogService, it writes to
 * logcat under the tag Polaris. Plain messages go out at info level, errors at error level, and
 * exceptions as the message, ": " and the exception's text.
 */
using System;
using Xamarin.Forms;

[assembly: Dependency(typeof(TelriLor.Droid.Services.LogService))]
namespace TelriLor.Droid.Services
{
    public class LogService : ILogService
    {
        const string Tag = "Polaris";

        public void Log(string message)
        {
            Android.Util.Log.Info(Tag, message);
        }

        public void LogError(string message)
        {
            Android.Util.Log.Error(Tag, message);
        }

        public void LogException(Exception ex, string message)
        {
            Android.Util.Log.Error(Tag, message + ": " + ex);
        }
    }
}
