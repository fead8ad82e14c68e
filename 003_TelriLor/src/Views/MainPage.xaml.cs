/*
 * Hosts swappable content inside a named container and binds a MainViewModel that uses this page
 * as its navigation handler, so the view model can replace the container's content through SetView
 * or open pages modally through SwitchPage.
 */
using System;
using System.Timers;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms;

namespace TelriLor
{
    public partial class MainPage : ContentPage, INavigationHandler
    {
        private ContentView cv;

        public MainPage()
        {
            InitializeComponent();
            Title = "Main";
            // If no element has this name, cv stays null, and both the constructor and SetView
            // then skip setting content.
            cv = (ContentView)this.FindByName("MainPageContainer");

            if (cv != null)
            {
                cv.Content = new ResponseView();
            }
            BindingContext = new MainViewModel
            {
                NavigationHandler = this
            };
        }

        public void LoadView(ViewType viewType) { }
        public void SwitchPage(Page p)
        {
            // Navigation runs on the main thread, and the push is awaited only inside the lambda,
            // so SwitchPage returns before the modal page appears.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.Navigation.PushModalAsync(p);
            });
        }

        public void SetView(ContentView view)
        {
            if (cv != null)
            {
                cv.Content = view;
            }
        }
    }
}
