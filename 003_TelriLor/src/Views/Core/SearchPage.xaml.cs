/*
 * Collects search criteria (ticket, address, county and a route picked from a list) and hands them
 * to the shared Polaris.TicketManager as a FilterSearch before switching the app to a
 * TicketListPage. The route list is loaded into TicketManager from the routes file only when it is
 * still empty, then copied into the page's picker. The page serves as its view model's navigation
 * handler, but its handler methods have empty bodies.
 */
using Plugin.Media.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.XamarinForms.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchPage : ContentPage, INavigationHandler
    {
        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        #region public properties
        public string Ticket { get; set; }
        public string Address { get; set; }
        public string County { get; set; }
        public string Route { get; set; }
        public bool IsSearching { get; set; }
        public List<string> Routes { get; set; }
        #endregion

        public SearchPage()
        {
            InitializeComponent();
            this.Title = "Search";
            // Calls from the view model to LoadView, SwitchPage or SetView reach this page and do
            // nothing.
            BindingContext = new MainViewModel { NavigationHandler = this };

            if(Polaris.TicketManager.Routes.Count <= 0)
            {
                Polaris.TicketManager.LoadRoutes(App.GetPath(Polaris.Paths.RoutesFile));
            }

            // The picker binds to this page-owned copy rather than to TicketManager.Routes itself.
            Routes = new List<string>();
            foreach (var route in Polaris.TicketManager.Routes)
            {
                Routes.Add(route);
            }
            entryRoute.ItemsSource = Routes;

            respBtn.Clicked += RespBtn_Clicked;
        }

        private void RespBtn_Clicked(object sender, EventArgs e)
        {
            Ticket = entryTicket.Text;
            Address = entryAddress.Text;
            County = entryCounty.Text;
            // SelectedItem is null when no route was picked, so Route may be null in the filter.
            Route = entryRoute.SelectedItem as string;

            busyIndicator.IsBusy = true;
            busyLbl.IsVisible = true;
            this.IsSearching = true;
            // The filter is set before TicketListPage is constructed, so it is already in place
            // while that page is built.
            Polaris.TicketManager.CurrentFilter = new FilterSearch(Ticket, Address, County, Route);
            App.SwitchPage(new TicketListPage(false));
            // These flags are cleared right after App.SwitchPage returns, within the same
            // synchronous handler.
            this.IsSearching = false;
            busyIndicator.IsBusy = false;
            busyLbl.IsVisible = false;
        }

        private async void CameraButton_Clicked(object sender, EventArgs e)
        {
        }

        public void LoadView(ViewType viewType)
        {
        }

        public void SwitchPage(Page p)
        {
        }

        public void SetView(ContentView view)
        {
        }
    }
}
