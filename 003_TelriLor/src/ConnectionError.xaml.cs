/*
 * Modal page shown over another page when a connection fails. Retry just closes it. Exit clears
 * the stored login flag, cancels the covered page if it is a UserSetup, sets a fresh LoginPage as
 * the app page, then closes the modal.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ConnectionError : ContentPage
	{
		/// <summary>
		/// Kept only so Exit can cancel it.
		/// </summary>
		private Page PreviousPage;
		public ConnectionError(Page previousPage)
		{
			InitializeComponent();
			PreviousPage = previousPage;
			callBtn.Clicked += CallBtn_Clicked; ;
			retryBtn.Clicked += RetryBtn_Clicked;
			exitBtn.Clicked += ExitBtn_Clicked;
		}

		private async void ExitBtn_Clicked(object sender, EventArgs e)
		{
			//Clear login
			await Settings.Set("LoggedIn", false);
			(PreviousPage as UserSetup)?.Cancel();

			App.SetPage(new TelriLor.LoginPage.LoginPage());
			await Navigation.PopModalAsync();
		}

		private async void RetryBtn_Clicked(object sender, EventArgs e)
		{
			// Returns to the page underneath; no reconnection happens here.
			await Navigation.PopModalAsync();
		}

		private void CallBtn_Clicked(object sender, EventArgs e)
		{
		}
	}
}
