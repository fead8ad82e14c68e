using System;
using Xamarin.Essentials;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;

using PolarisApi;
using PolarisApi.Recurrences.Daily;
using Microsoft.AppCenter.Crashes;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter;

namespace TelriLor
{
    public partial class App : Application
    {
        public App()
        {
            AppCenter.Start("android=APP_CENTER_ANDROID_SECRET;ios=APP_CENTER_IOS_SECRET", typeof(Analytics), typeof(Crashes));

            Crashes.ShouldProcessErrorReport = delegate (ErrorReport report) {
                return true; // Return true if the SDK should process the error report, otherwise false.
            };

            Crashes.SentErrorReport += delegate (object sender, SentErrorReportEventArgs e) {
                LogErrorToDevice(e.Report.StackTrace);
            };
            Crashes.FailedToSendErrorReport += delegate (object sender, FailedToSendErrorReportEventArgs e) {
                LogErrorToDevice(e.Report.StackTrace);
            };

            Attachment.OnDataChanged += ApiClient.SaveChanges;
            Response.OnDataChanged += ApiClient.SaveChanges;

            Register<Task<bool>>.EvaluationAction = async () => 
            {
                WeakReference<ProgressWindow> window = ProgressWindow.Show(App.CurrentPage);
                bool isValid = User.IsAuthenticated();

                if (!User.IsAuthenticated())
                    await Task.Delay(1000);

                ProgressWindow.Close(window);

                return isValid;
            };
            Register<Task<bool>>.RegisterAction("Authenticate");
            Register<Task<bool>>.Result += (result) => 
            {
                if (!result)
                {
                    return;
                }
                else
                {
                    bool isAuthenticated = User.IsAuthenticated();

                    if (isAuthenticated)
                    {
                        if (Application.Current.MainPage is LoginPage)
                            Application.Current.MainPage = new NavigationPage(new TaskPage());
                    }
                }
            };

            if (Application.Current.MainPage == null)
            {
                if (User.IsAuthenticated())
                    Application.Current.MainPage = new NavigationPage(new TaskPage());
            }
        }

        public static Polaris.Platform.Location GetCurrentLocation()
        {
            return Register<Polaris.Platform.Location>.TriggerResult().Result;
        }

        public static void LogErrorToDevice(string stackTrace)
        {
            DependencyService.Get<IFileExtension>().AppendLog(stackTrace);
        }

        protected override void OnStart()
        {
            bool isAuthenticated = User.IsAuthenticated();
            bool isServerUrlNotNull = ApiClient.Server != null;

            if (isAuthenticated && isServerUrlNotNull && !(Application.Current.MainPage is TaskPage))
                Application.Current.MainPage = new NavigationPage(new TaskPage());
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
        }
    }
}
