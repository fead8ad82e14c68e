/*
 * Handles the continue action after a response and returns the app to the ticket list.
 */
using Xamarin.Forms;

namespace TelriLor
{
    public class ResponseResultViewModel:PolarisViewModel
    {
        public Command ResponseContinueCommand { get; set; }


        public ResponseResultViewModel()
        {
            ResponseContinueCommand = new Command(ContinueResponse);
        }

        private void ContinueResponse(object obj)
        {
            // On the main thread, pops the stack to its root and closes the modal page, then shows
            // the ticket list.
            Device.BeginInvokeOnMainThread(() =>
            {
                App.Current.MainPage.Navigation.PopToRootAsync(false);
                App.Current.MainPage.Navigation.PopModalAsync();
                App.SetPage(new TicketListPage(true));
            });

        }
    }
}
