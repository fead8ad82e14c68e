/*
 * Shows a list of tickets bound to a TicketListViewModel. The constructor makes sure TicketManager
 * has a shared filter, registers this view as TicketManager.CurrentView, and binds a view model
 * built from pageView and that filter. Reload fetches tickets into the current view model in the
 * background, SetFilter swaps in a new view model, and tapping an item opens a TicketPage for that
 * ticket.
 */
using Polaris;

using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TicketListView : ContentView
    {
        public TicketListView(bool downloadTickets = true)
        {
            InitializeComponent();

            // Open tickets become the filter only when none is set yet, so a filter chosen earlier
            // survives when the view is rebuilt.
            if (TicketManager.CurrentFilter == null)
            {
                TicketManager.CurrentFilter = new FilterOpenTickets();
            }

            TicketManager.CurrentView = this;
            BindingContext = new TicketListViewModel(pageView, TicketManager.CurrentFilter) { BusyIndicator = busyIndicator };
        }

        public void Reload(bool clearAll = false)
        {
            // Reload returns at once and does not wait for the download to finish.
            Task.Run(async () =>
            {
                await App.DownloadTickets((TicketListViewModel)BindingContext, true, clearAll);
            });
        }

        public void SetFilter(ITicketFilter filter)
        {
            // Only this view's binding changes here, and TicketManager.CurrentFilter keeps its
            // previous value.
            BindingContext = new TicketListViewModel(pageView, filter) { BusyIndicator = busyIndicator };
        }

        private void OnSelection(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
            {
                return; //ItemSelected is called on deselection, which results in SelectedItem being set to null
            }
        }

        public async void OnItemTapped(object sender, ItemTappedEventArgs eventArgs)
        {
            var ticket = (TicketListDataItem)eventArgs.Item;

            if (ticket == null)
            {
                // has been set to null, do not 'process' tapped event
                return;
            }

            // The page is switched only after LoadTicket completes.
            App.SwitchPage(await new TicketPage().LoadTicket(ticket));
        }
    }
}
