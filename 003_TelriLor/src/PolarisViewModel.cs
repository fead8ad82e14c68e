/*
 * Base view model for the app's slide-out menu, exposing commands for the view to bind.
 * MenuClicked maps a MenuItemEntry to a virtual handler. Most handlers set the ticket filter on
 * Polaris.TicketManager, open a new page through SwitchPage and then mark the entry as
 * CurrentMenu. Subclasses can override the handlers or ToggleMenu. MenuOpened and CurrentMenu
 * notify the view only when their value actually changes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telerik.XamarinForms.Common;
using Xamarin.Forms;

namespace TelriLor
{
    public class PolarisViewModel: NotifyPropertyChangedBase
    {
        public INavigationHandler NavigationHandler { get; set; }
        public Command ToggleMenuCommand { get; set; }
        public Command MenuCommand { get; set; }

        public Command ContinueCrash { get; set; }

        private MenuItemEntry _menu;
        public MenuItemEntry CurrentMenu { get => _menu;
            set
            {
                if (_menu == value) return;
                _menu = value;
                OnPropertyChanged("CurrentMenu");
            }
        }
        protected bool menuOpened = false;
        public bool MenuOpened { get => menuOpened;
            set
            {
                if (menuOpened == value) return;
                menuOpened = value;
                OnPropertyChanged("MenuOpened");
            }
        }


        public PolarisViewModel()
        {
            ToggleMenuCommand = new Command(ToggleMenu);
            MenuCommand = new Command(MenuClicked);
            ContinueCrash = new Command(ContinueOnCrash);
        }

        /// <summary>
        /// Replaces the whole navigation stack with a fresh login page wrapped in a NavigationPage,
        /// and does so on the main thread where MainPage is set.
        /// </summary>
        private void ContinueOnCrash(object obj)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                Application.Current.MainPage = new NavigationPage(new LoginPage.LoginPage());
            });
        }

        private void Menu_Tickets(object obj)
        {
            OnMenuTickets();
        }

        private void Menu_Map(object obj)
        {
            OnMenuMaps();
        }

        private void MenuClicked(object obj)
        {
            // The command parameter must be a MenuItemEntry, since any other object makes the cast
            // throw. An entry without a case here does nothing.
            switch ((MenuItemEntry)obj)
            {
                case MenuItemEntry.Tickets:
                    OnMenuTickets();
                    break;
                case MenuItemEntry.DueSoon:
                    OnMenuDueSoon();
                    break;
                case MenuItemEntry.Search:
                    OnMenuSearch();
                    break;
                case MenuItemEntry.Nearby:
                    OnMenuNearby();
                    break;
                case MenuItemEntry.Map:
                    OnMenuMaps();
                    break;
                case MenuItemEntry.Routes:
                    OnMenuRoutes();
                    break;
                case MenuItemEntry.Queue:
                    OnMenuQueue();
                    break;
                case MenuItemEntry.Settings:
                    OnMenuSettings();
                    break;
                case MenuItemEntry.Logout:
                    OnMenuLogout();
                    break;
            }
        }

        /// <summary>
        /// Closing the menu first means every navigation started from the menu also collapses it.
        /// </summary>
        protected void SwitchPage(Page p)
        {
            MenuOpened = false;
            App.SetPage(p);
        }

        protected virtual void ToggleMenu(object obj)
        {
            MenuOpened = !MenuOpened;
        }

        private void SetActiveButton(MenuItemEntry entry)
        {
            CurrentMenu = entry;
        }

        protected virtual void OnMenuTickets()
        {
            // The filter is stored on the shared TicketManager before the page is created; DueSoon
            // and Nearby follow the same order with their own filters.
            Polaris.TicketManager.CurrentFilter = new FilterOpenTickets();
            SwitchPage(new TicketListPage(true));
            SetActiveButton(MenuItemEntry.Tickets);
        }

        protected virtual void OnMenuDueSoon()
        {
            Polaris.TicketManager.CurrentFilter = new FilterDueSoon();
            SwitchPage(new TicketListPage(true));
            SetActiveButton(MenuItemEntry.DueSoon);
            
        }

        protected virtual void OnMenuMaps()
        {
            SwitchPage(new MapPage());
            SetActiveButton(MenuItemEntry.Map);
            
        }


        protected virtual void OnMenuRoutes()
        {
            // Routes load off the UI thread. The cached file is tried first, and if its status is
            // not OK a fresh fetch replaces it. The page switch happens inside this task, while
            // the active button below is set at once, before the routes arrive.
            Task.Run(async () =>
            {
                var db = new QuataNex.DatabaseController();
                var responseSet = await db.LoadOrFetchRoutes(App.GetPath(Polaris.Paths.RoutesFile));
                if(responseSet.Status != QuataNex.GeneralStatus.OK)
                {
                    responseSet = await db.FetchRoutes(App.GetPath(Polaris.Paths.RoutesFile));
                }

                // Leaves the current page in place when there is no response set to show.
                if (responseSet == null) return;

                var responses = (PolarisApi.RouteResponse)responseSet.Response;
                SwitchPage(new RoutesPage(responses));
            });
            SetActiveButton(MenuItemEntry.Routes);


        }

        protected virtual void OnMenuQueue()
        {
            SwitchPage(new QueuePage());
            SetActiveButton(MenuItemEntry.Queue);


        }

        protected virtual void OnMenuLogout()
        {
            App.Logout();
        }

        protected virtual void OnMenuSearch()
        {
            // Here the active button is set before the switch, the reverse of the other handlers.
            SetActiveButton(MenuItemEntry.Search);

            SwitchPage(new SearchPage());

        }

        protected virtual void OnMenuNearby()
        {
            Polaris.TicketManager.CurrentFilter = new FilterNearby();
            SwitchPage(new TicketListPage(true));
            SetActiveButton(MenuItemEntry.Nearby);
        }

        /// <summary>
        /// Settings opens its page without updating CurrentMenu, so the previous entry stays
        /// current.
        /// </summary>
        protected virtual void OnMenuSettings()
        {
            SwitchPage(new SettingsPage());
        }
    }
}
