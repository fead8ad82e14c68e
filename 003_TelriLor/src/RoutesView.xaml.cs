/*
 * Shows three route pickers that share one list, preselects the routes the response already holds,
 * and on Continue saves the picks and moves on. The constructor fills the list and locks the
 * pickers when the response is marked assigned, and the click handler reads that same Assigned
 * flag on a background task. Unassigned users go through DatabaseController.SetRoutes, then
 * App.DownloadRoutes, then UserSetup, while assigned users go straight to TicketListPage. On each
 * path, including a fault, the status label and button are swapped back.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Telerik.XamarinForms.Input;
using System.Threading.Tasks;
using QuataNex;

namespace TelriLor
{
    /// <summary>
    /// Select up to three routes
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RoutesView : ContentView
    {
        public RoutesView(PolarisApi.RouteResponse r)
        {
            InitializeComponent();

            Routes = new List<string>();
            // The empty first entry gives each picker a blank choice, which SetRoutes then
            // receives as that slot's value.
            Routes.Add("");
            foreach (string route in r.Routes)
            {
                Routes.Add(route);
            }

            // All three pickers share one list instance, and nothing here stops the same route
            // being picked twice.
            route1.ItemsSource = Routes;
            route2.ItemsSource = Routes;
            route3.ItemsSource = Routes;

            if (r.CurrentRoutes != null)
            {
                // The count checks mean a list of two fills only route1 and route2, leaving route3
                // unselected.
                if (r.CurrentRoutes.Count > 0)
                {
                    route1.SelectedItem = r.CurrentRoutes[0];
                }
                if (r.CurrentRoutes.Count > 1)
                {
                    route2.SelectedItem = r.CurrentRoutes[1];
                }
                if (r.CurrentRoutes.Count > 2)
                {
                    route3.SelectedItem = r.CurrentRoutes[2];
                }
            }

            // Kept for ContinueBtn_Clicked, which decides between saving and skipping on it.
            Assigned = r.Assigned;
            if (r.Assigned)
            {
                route1.IsEnabled = false;
                route2.IsEnabled = false;
                route3.IsEnabled = false;
                lbl.Text = "You must contact a supervisor to change routes.";
            }
            continueBtn.Clicked += ContinueBtn_Clicked;
        }

        private void ContinueBtn_Clicked(object sender, EventArgs e)
        {
            statusLbl.IsVisible = true;
            continueBtn.IsVisible = false;
            // The work runs off the UI thread, so each label and button change is posted back with
            // BeginInvokeOnMainThread.
            Task.Run(async () =>
            {
                if (!Assigned)
                {
                    DatabaseController db = new DatabaseController();
                    // A picker never touched yields null here, not the blank entry.
                    string r1 = (string)route1.SelectedItem;
                    string r2 = (string)route2.SelectedItem;
                    string r3 = (string)route3.SelectedItem;
                    if (await db.SetRoutes(r1, r2, r3))
                    {
                        await App.DownloadRoutes();
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            statusLbl.IsVisible = false;
                            continueBtn.IsVisible = true;
                        });
                        App.SetPage(new UserSetup(true));
                    }
                    else
                    {
                        // A false result keeps the user on this view with Continue shown again to
                        // retry.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            statusLbl.IsVisible = false;
                            continueBtn.IsVisible = true;
                        });
                    }
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        statusLbl.IsVisible = false;
                        continueBtn.IsVisible = true;
                    });
                    App.SetPage(new TicketListPage(true));
                }

            }).ContinueWith(t =>
            {
                // Runs only when the task faulted, such as a throw from SetRoutes or
                // DownloadRoutes, logging it and restoring the button.
                App.TrackError(t.Exception);
                Device.BeginInvokeOnMainThread(() =>
                {
                    statusLbl.IsVisible = false;
                    continueBtn.IsVisible = true;
                });
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        public List<string> Routes { get; set; }
        public bool Assigned;
    }
}
