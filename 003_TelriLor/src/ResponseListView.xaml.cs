/*
 * Loads response definitions into a list view and raises ResponseSelected when an entry with a
 * code is tapped. The constructor starts a background task that runs GenerateData, then
 * LoadRecentResponses, and finally binds the shared Responses collection to the list on the main
 * thread. GenerateData fills Responses in Sequence order, keeping only the matching Org for a
 * LocateTicket. LoadRecentResponses then puts recently used entries and header rows on top of that
 * collection. Tapping a coded entry raises the event, then empties the list and drops its
 * template.
 */
using Polaris.Data;
using Polaris.Database;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuataNex;
using CarouselView.FormsPlugin.Abstractions;
using Telerik.XamarinForms.DataControls.ListView;
using PolarisApi.Tickets;
using System.Collections.ObjectModel;
using Polaris;
using PolarisApi;
using Microsoft.AppCenter.Crashes;

namespace TelriLor
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ResponseListView : ContentView
	{
        public delegate void ResponseSelectedHandler(ResponseDefinition resp);
        public event ResponseSelectedHandler ResponseSelected;

        public ObservableCollection<ResponseDefinition> RecentResponses { get; set; }

        public ObservableCollection<ResponseDefinition> Responses { get; set; } = new ObservableCollection<ResponseDefinition>();

		public ResponseListView()
		{
			InitializeComponent();
            // Returns at once, so the list is still empty when the constructor finishes.
            LoadAsync();
        }

        public void LoadAsync()
        {
            Task.Run(async () =>
            {
                try
                {
                    // A failure here is tracked but does not stop the recent-responses step, so
                    // the header rows can still be added to an empty list.
                    await GenerateData(TicketManager.CurrentTicket);
                }
                catch (Exception ex)
                {
                    App.TrackError(ex);
                }
                await LoadRecentResponses();

                // ItemsSource is set only after both steps, so every background change to
                // Responses happens before binding.
                Device.BeginInvokeOnMainThread(() =>
                {
                    listView.ItemsSource = Responses;
                });

            });
        }

        public async Task LoadRecentResponses()
        {
            try
            {

                using (GeneralDatabase<RecentResponse> db = new GeneralDatabase<RecentResponse>("history.db"))
                {
                    // Later inserts at index 0 push this row down, so it ends up heading the full
                    // list below the recent entries.
                    Responses.Insert(0, new ResponseDefinition { Text = "ALL RESPONSES" });

                    await db.Open();
                    List<RecentResponse> items = await db.GetAll();
                    db.Close();

                    if (items != null)
                    {
                        // The sort is ascending by ID, and each match goes to the top. So history
                        // IDs 1 (code A) and 2 (code B) give RECENT, B, A, ALL and then the full
                        // list.
                        items.Sort((RecentResponse a, RecentResponse b) => { return a.ID.CompareTo(b.ID); });

                        foreach (RecentResponse response in items)
                        {
                            foreach (ResponseDefinition resp in Responses)
                            {
                                if (resp.Code == response.ResponseCode)
                                {
                                    // The break must follow the insert, because going on
                                    // enumerating a changed collection throws.
                                    Responses.Insert(0, resp);
                                    break;
                                }
                            }
                        }

                        // Added whenever history has rows, even if no code matched.
                        if (items.Count > 0)
                        {
                            Responses.Insert(0, new ResponseDefinition { Text = "RECENT RESPONSES" });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.TrackError(ex);
            }
        }

        public async void OnItemTapped(object sender, ItemTappedEventArgs eventArgs)
        {
            ResponseDefinition resp = (ResponseDefinition)eventArgs.Item;
            if (resp == null)
                return;

            // Header rows have no Code, so tapping them does nothing.
            if (string.IsNullOrWhiteSpace(resp.Code))
                return;

            ResponseSelected?.Invoke(resp);

            if (listView != null)
            {
                // Nothing here refills the list; LoadAsync rebuilds it.
                Responses.Clear();
                listView.ItemTemplate = null;
            }

        }

        private async Task GenerateData(ITicket ticket)
        {
            Responses.Clear();

            var respResult = await new DatabaseController().LoadOrFetchResponses(App.GetPath(Paths.ResponseFile));

            // Any non-OK status leaves Responses empty.
            if (respResult.Status != GeneralStatus.OK)
                return;

            if (respResult.Status == GeneralStatus.OK)
            {
                ResponseListResponse response = (ResponseListResponse)respResult.Response;

                if (response != null)
                {
                    response.Responses.Sort((ResponseDefinition a, ResponseDefinition b) => { return a.Sequence.CompareTo(b.Sequence); });

                    foreach (ResponseDefinition resp in response.Responses)
                    {
                        // A null ticket or any other ticket type gets every definition unfiltered.
                        if (ticket is LocateTicket)
                        {
                            if (resp.Org != ((LocateTicket)ticket).Org)
                                continue;

                            Responses.Add(resp);
                        }
                        else
                            Responses.Add(resp);
                    }

                }
            }
        }
    }
}
