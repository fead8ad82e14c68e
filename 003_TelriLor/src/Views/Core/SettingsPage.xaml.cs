/*
 * Builds the settings screen: three pickers for tickets per page, navigation app and gallery
 * attach mode are filled with fixed lists, preset from stored settings, and given handlers that
 * save each new choice. Stored values are read synchronously by blocking on the Settings tasks.
 * The endpoint button moves to the next API endpoint and shows it. The troubleshoot button wipes
 * the app's files and settings, keeping only the saved credentials, and returns to the login page.
 */
using Polaris;
using QuataNex;
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage, INavigationHandler
    {
        private List<int> tppList = new List<int>();
        private List<string> navList = new List<string>();
        private List<string> photoList = new List<string>();

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        public SettingsPage()
        {
            InitializeComponent();
            Title = "Settings";
            // The page is its own navigation handler, but its navigation members below do nothing.
            this.BindingContext = new MainViewModel { NavigationHandler = this };

            troubleshootBtn.Clicked += onTroubleshoot;
            endpointBtn.Clicked += onNextEndpoint;

            versionlbl.Text = string.Format("Version: {0}", AppInfo.VersionString);
            eplbl.Text = string.Format("Endpoint: {0}", EndpointManager.GetLastEndpoint("MOBILEAPI"));

            tppList.Add(10);
            tppList.Add(25);
            tppList.Add(50);
            tppList.Add(100);

            tixpp.ItemsSource = tppList;

            navList.Add("DEFAULT");
            // Apple navigation is offered only on iOS, so a stored "APPLE" read on another
            // platform fails the Contains check below and leaves the picker unselected.
            if (Device.RuntimePlatform == Device.iOS)
            {
                navList.Add("APPLE");
            }
            navList.Add("GOOGLE");
            navList.Add("WAZE");

            navapp.ItemsSource = navList;

            string navStored = Settings.Get("NavigationApp", "DEFAULT").Result;
            if (navList.Contains(navStored))
            {
                navapp.SelectedItem = navStored;
            }        

            // This is attached after the stored value is applied, so loading does not write it
            // back.
            navapp.SelectedIndexChanged += async (o, e) =>
            {
                string selected = (string)navapp.SelectedItem;
                if (navList.Contains(selected))
                {
                    await Settings.Set("NavigationApp", selected);
                }
            };

            // A stored count outside 10, 25, 50 or 100, say 30, leaves the picker unselected while
            // TicketManager keeps 30.
            if (tppList.Contains(TicketManager.TicketsPerPage))
            {
                tixpp.SelectedItem = TicketManager.TicketsPerPage;
            }

            tixpp.SelectedIndexChanged += async (o, e) =>
            {
                // With no selection the value becomes 0, and 0 is saved as the page size.
                int perpage = (int)(tixpp.SelectedItem ?? 0);
                TicketManager.TicketsPerPage = perpage;
                await Settings.Set("TicketsPerPage", perpage);
            };


            photoList.Add("SINGLE");
            photoList.Add("MULTIPLE");

            photopicker.ItemsSource = photoList;
          

            // This is attached before the stored value is applied, so the selection below fires it
            // and saves that same value again.
            photopicker.SelectedIndexChanged += async (o, e) =>
            {
                string selected = (string)photopicker.SelectedItem;
                if (photoList.Contains(selected))
                {
                    await Settings.Set("GalleryAttach", selected);
                }
            };

            string storedgalattach = Settings.Get("GalleryAttach", "MULTIPLE").Result;
            if (photoList.Contains(storedgalattach))
            {
                photopicker.SelectedItem = storedgalattach;
            }

        }

        void onNextEndpoint(object sender,  EventArgs e)
        {
            // After invalidating, the label shows whatever GetLastEndpoint now returns for
            // "MOBILEAPI".
            EndpointManager.InvalidateEndpoint(ApiController.EndpointName);
            eplbl.Text = string.Format("Endpoint: {0}", EndpointManager.GetLastEndpoint("MOBILEAPI"));
        }


        void onTroubleshoot(object sender, EventArgs e)
        {
            Troubleshoot();
        }

        public void Troubleshoot()
        {
            //shutdown any in progress requests
            TicketManager.Shutdown();

            //delete all files in app dir
            Directory.Delete(App.GetPath(""), true);
            // The emptied app directory is recreated so later writes through App.GetPath have a
            // folder to use.
            Directory.CreateDirectory(App.GetPath(""));

            //preserve username and password
            string username = Settings.Get("Username", "").Result;
            string password = Settings.Get("Password", "").Result;
            

            //clear all settings
            Settings.Clear();

            //restore username and password
            Settings.Set("Username", username);
            Settings.Set("Password", password);
            

            //send to login
            App.SetPage(new LoginPage.LoginPage());
        }

        /// <summary>
        /// These navigation calls are ignored on this page.
        /// </summary>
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
