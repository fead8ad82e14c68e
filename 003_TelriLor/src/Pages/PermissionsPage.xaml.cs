/*
 * Gates startup behind a notification-support check and permission requests, run once on
 * construction and again on each button tap. When RequestAllPermissions returns true, Start
 * creates the storage directory and calls App.Initialize on the main thread.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PermissionsPage : ContentPage
    {
        public PermissionsPage()
        {
            InitializeComponent();

            // Each tap reruns the whole check, so denied permissions can be requested again.
            requestBtn.Clicked += (s, e) =>
            {
                RunPermissionsCheck();
            };

            RunPermissionsCheck();
        }

        public void Start()
        {
            Device.InvokeOnMainThreadAsync(() =>
            {
                var db_path = App.GetPath("");
                if (!System.IO.Directory.Exists(db_path))
                {
                    // Create it.
                    System.IO.Directory.CreateDirectory(db_path);
                }

                ((App)Application.Current).Initialize();
            });
        }

        public void RunPermissionsCheck()
        {
            // Runs off the UI thread, and nothing awaits this task, so exceptions are caught
            // inside.
            Task.Run(async () =>
            {
                try
                {
                    string msg = "";
                    // Missing notification support only raises an alert; permissions are still
                    // requested.
                    if (!Notifications.CheckSupport(out msg))
                    {
                        await Device.InvokeOnMainThreadAsync(() => Application.Current.MainPage.DisplayAlert("Notifications Not Supported", msg, "OK"));
                    }
                    if (await App.RequestAllPermissions())
                    {
                        Start();
                    }
                }
                catch(Exception e)
                {
                    // Errors are logged, not rethrown, leaving the page to wait for another tap.
                    Crashes.TrackError(e);
                    System.Console.WriteLine(e.Message);
                }
            });
        }
    }
}
