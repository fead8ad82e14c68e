// Stand-in for Microsoft.AppCenter, .Crashes and .Analytics: the install id, crash state and tracked errors/events are
// kept on the stand-in phone (Host/PhoneState.cs), which shows the records.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials.Host;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static bool Configured { get; internal set; }

        /// <summary>
        /// The appSecret is ignored in this stub, unlike the real AppCenter.Start, which needs it
        /// to identify the app to App Center. When Crashes is among the services, a crash from the
        /// last session is reported at once, inside this call.
        /// </summary>
        public static void Start(string appSecret, params Type[] services)
        {
            Configured = true;
            if (services.Contains(typeof(Crashes.Crashes)))
                Crashes.Crashes.SendLastCrash();
        }

        public static Task<Guid?> GetInstallIdAsync() => Task.FromResult<Guid?>(PhoneState.InstallId);
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class ErrorReport
    {
        internal ErrorReport(string stackTrace) { StackTrace = stackTrace; }
        public string StackTrace { get; }
    }

    public class SentErrorReportEventArgs : EventArgs
    {
        public ErrorReport Report { get; internal set; }
    }

    public class FailedToSendErrorReportEventArgs : EventArgs
    {
        public ErrorReport Report { get; internal set; }
    }

    public class ErrorAttachmentLog { }

    public delegate bool ShouldProcessErrorReportCallback(ErrorReport report);
    public delegate void SentErrorReportEventHandler(object sender, SentErrorReportEventArgs e);
    public delegate void FailedToSendErrorReportEventHandler(object sender, FailedToSendErrorReportEventArgs e);

    public static class Crashes
    {
        public static ShouldProcessErrorReportCallback ShouldProcessErrorReport { get; set; }
        public static event SentErrorReportEventHandler SentErrorReport;
#pragma warning disable CS0067 // the phone has no network to fail on for AppCenter
        public static event FailedToSendErrorReportEventHandler FailedToSendErrorReport;
#pragma warning restore CS0067

        public static Task<bool> HasCrashedInLastSessionAsync() => Task.FromResult(PhoneState.CrashedInLastSession);

        /// <summary>
        /// The attachments are ignored in this stub; the real TrackError sends them with the error
        /// report.
        /// </summary>
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params ErrorAttachmentLog[] attachments)
        {
            string props = properties == null ? "" : " {" + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value)) + "}";
            PhoneState.Record("TrackError", exception.GetType().Name + ": " + exception.Message + props);
        }

        internal static void SendLastCrash()
        {
            if (!PhoneState.CrashedInLastSession)
                return;
            var report = new ErrorReport(PhoneState.LastCrashReport);
            if (ShouldProcessErrorReport != null && !ShouldProcessErrorReport(report))
                return;
            PhoneState.Record("CrashReport", report.StackTrace);
            SentErrorReport?.Invoke(null, new SentErrorReportEventArgs { Report = report });
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            string props = properties == null ? "" : " {" + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value)) + "}";
            PhoneState.Record("TrackEvent", name + props);
        }
    }
}
