/*
 * Shows one ticket across tabbed sub-views and lets the user switch between a raw view and a list
 * view, remembering the choice in settings. LoadTicket fetches the ticket from the database for
 * its origin, stores it in the shared TicketManager.CurrentTicket, and passes it to each sub-view.
 * When the tab whose header text is "tickets.png" is selected, the raw view is refilled from that
 * shared ticket. The navigation handler methods do nothing.
 */
using System;
using System.Threading.Tasks;
using System.ComponentModel;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Polaris;
using PolarisApi.Tickets;
using Telerik.XamarinForms.Primitives;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TicketPage : ContentPage, INavigationHandler
	{

		public TicketPage()
		{
			InitializeComponent();
			BindingContext = new TicketViewModel { NavigationHandler = this, ResponseView = respView };
			tabView.PropertyChanged += tabChanged;
			switchViewBtn.Clicked += SwitchViewBtn_Clicked;
			// Phones default to the list view and other devices to the raw view; a stored
			// "UseRawTicket" value overrides either default.
			var showRawView = true;
			if (Device.Idiom == TargetIdiom.Phone)
			{
				showRawView = false;
			}
			showRawView = Settings.GetBool("UseRawTicket", showRawView).Result;

			rawListView.IsVisible = !showRawView;
			rawView.IsVisible = showRawView;
			
		}

		private void SwitchViewBtn_Clicked(object sender, EventArgs e)
		{
			// The list view's visibility is derived from the raw view's, so exactly one of the two
			// is shown after a click.
			rawView.IsVisible = !rawView.IsVisible;
			rawListView.IsVisible = !rawView.IsVisible;
			Settings.Set("UseRawTicket", rawView.IsVisible);
		}

		private void tabChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "SelectedItem")
			{
				var sel = tabView.SelectedItem as TabViewItem;
				if (sel != null)
				{
					if (sel.Header != null)
					{
						if (sel.Header.Text == "tickets.png")
						{
							var ticket = Polaris.TicketManager.CurrentTicket;
							if (ticket is LocateTicket)
							{
								rawView.SetContent((LocateTicket)ticket);
							}
						}
					}
				}
			}
		}
		
		public TicketPage(string origin, int tid)
		{
			InitializeComponent();
			BindingContext = new TicketViewModel { NavigationHandler = this, ResponseView = respView };
			tabView.PropertyChanged += tabChanged;
			switchViewBtn.Clicked += SwitchViewBtn_Clicked;
			Device.BeginInvokeOnMainThread(async () => { await LoadTicket(origin, tid); });
		}

		public async Task<TicketPage> LoadTicket(TicketListDataItem ticketItem)
		{
			return await LoadTicket(ticketItem.Origin, (int)ticketItem.ID);
		}
		public async Task<TicketPage> LoadTicket(string origin, int id)
		{
			// If no ticket is found, the page is returned unchanged, with no title and no current
			// ticket set.
			var t = await (await TicketManager.GetDatabase(origin)).GetTicket(id);
			if (t != null)
			{
				try
				{
					Title = t.GetTitle();
					TicketManager.CurrentTicket = t;
					// Only a LocateTicket fills the raw and list views; the remaining sub-views
					// take any ticket.
					if (t is LocateTicket)
					{
						rawView.SetContent((LocateTicket)t);
						rawListView.SetContent((LocateTicket)t);
					}
					await respView.SetContent(t);
					await historyView.SetContent(t);
					await mapView.SetContent(t);
					await camView.SetContent(t);
				}
				catch (Exception e)
				{
					App.TrackError(e);
					// Any failure while filling the views is reported and the app moves to the
					// ticket list page.
					App.SetPage(new TicketListPage(true));
				}
			}
			return this;
		}

		public void LoadView(ViewType viewType)
		{
		}

		public void SetView(ContentView view)
		{
		}

		public void SwitchPage(Page p)
		{
		}
	}
}
