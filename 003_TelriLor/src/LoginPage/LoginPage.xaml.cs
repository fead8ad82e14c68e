/*
 * Hosts the login screen on a single page whose content switches between a login view and a
 * try-login view. The page passes itself to its view model as the navigation handler, so the model
 * can change the shown view or push a page. The back button returns from the try-login view to the
 * login view instead of leaving the page.
 */
using TelriLor.LoginPage.Views;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor.LoginPage
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage, INavigationHandler
    {
        public LoginPage()
        {
            InitializeComponent();
            BindingContext = new LoginPageViewModel { NavigationHandler = this };
            Content = new LoginView();
        }

        /// <summary>
        /// The SignUpView and PasswordResetView cases leave the current content unchanged.
        /// </summary>
        public void LoadView(ViewType viewType)
        {
            switch (viewType)
            {
                case ViewType.LoginView:
                    Content = new LoginView();
                    break;
                case ViewType.TryLoginView:
                    Content = new TryLoginView();
                    break;
                case ViewType.SignUpView:
                case ViewType.PasswordResetView:
                    break;
            }
        }

        public void SwitchPage(Page p)
        {
            Device.BeginInvokeOnMainThread(async () => { await Xamarin.Forms.Application.Current.MainPage.Navigation.PushAsync(p); });
        }

        public void OnAnimationFinished(bool isPopAnimation)
        {
        }

        public void OnAnimationStarted(bool isPopAnimation)
        {
        }

        protected override bool OnBackButtonPressed()
        {
            // The type must match exactly, so a subclass of TryLoginView would not take this
            // branch. Returning true handles the back press.
            if (this.Content.GetType() == typeof(TryLoginView))
            {
                Content = new LoginView();
                return true;
            }

            return base.OnBackButtonPressed();
        }

        public void SetView(ContentView view)
        {
        }
    }
}
