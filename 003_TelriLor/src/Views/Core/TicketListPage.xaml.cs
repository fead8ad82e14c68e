/*
 * Builds the ticket list screen: the constructor sets the view model, registers itself in
 * TicketManager's shared state and takes its title from the current filter. UpdateTitle later
 * swaps in a title that includes a total count.
 */
using Polaris;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TicketListPage : ContentPage, INavigationHandler
    {
        public TicketListPage(bool downloadTickets = true)
        {
            InitializeComponent();
            BindingContext = new MainViewModel { NavigationHandler = this };
            // This is static shared state, so each newly built page replaces the previous one.
            TicketManager.CurrentPage = this;
            Content = new TicketListView(downloadTickets);
            if (TicketManager.CurrentFilter != null)
            {
                Title = TicketManager.CurrentFilter.GetTempTitle();
            }
            else
            {
                Title = "Tickets";
            }
        }
        public void UpdateTitle(int total)
        {
            // Title is set on the main thread so callers can run on background threads. With no
            // filter, the constructor's title stays.
            Device.BeginInvokeOnMainThread(() => {
                if (TicketManager.CurrentFilter != null)
                {
                    Title = TicketManager.CurrentFilter.GetTitle(total);
                }
            });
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
