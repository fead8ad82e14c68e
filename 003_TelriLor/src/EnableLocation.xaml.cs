/*
 * Page offering ways out when location is unavailable: retry awaits LocationManager.IsEnabled
 * while the busy indicator shows and calls App.PopModal on success, and exit quits the
 * application.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class EnableLocation : ContentPage
	{

		public EnableLocation ()
		{
			InitializeComponent ();
            callBtn.Clicked += CallBtn_Clicked;
            retryBtn.Clicked += RetryBtn_Clicked;
            exitBtn.Clicked += ExitBtn_Clicked;
            
		}

        private async void ExitBtn_Clicked(object sender, EventArgs e)
        {
            Xamarin.Forms.Application.Current.Quit();
        }

        private async void RetryBtn_Clicked(object sender, EventArgs e)
        {
            busyIndicator.IsBusy = true;
            bool hasAccess = await LocationManager.IsEnabled();
            busyIndicator.IsBusy = false;
            // When location is still off, nothing else happens and the page stays up for another
            // retry.
            if (hasAccess)
            {
                App.PopModal();
            }
        }

        private void CallBtn_Clicked(object sender, EventArgs e)
        {

        }
    }
}
