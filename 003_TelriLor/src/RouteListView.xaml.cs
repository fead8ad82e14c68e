/*
 * Loads route names on a background task, sorts them, puts an "ALL ROUTES" entry at the top and
 * binds them to the list on the main thread. A tap on a non-blank entry raises ResponseSelected
 * with that text, then empties the list.
 */
using PolarisApi;
using QuataNex;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RouteListView : ContentView
    {
        public ObservableCollection<string> Items { get; set; } = new ObservableCollection<string>();

        public delegate void ItemSelectedHandler(string resp);
        public event ItemSelectedHandler ResponseSelected;

        public RouteListView()
        {
            InitializeComponent();

            // Loading starts as soon as the view is built, and the constructor does not wait for
            // it to finish.
            LoadAsync();
        }

        public void LoadAsync()
        {
            // Nothing awaits the discarded task, so LoadAsync returns before any data is present.
            _ = Task.Run(async () =>
            {
                await GenerateData(Polaris.TicketManager.CurrentTicket);
                // The list is bound only after GenerateData completes, and the binding is done on
                // the main thread.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    listView.ItemsSource = Items;
                });
            });
        }

        public async void OnItemTapped(object sender, ItemTappedEventArgs eventArgs)
        {
            var response = eventArgs.Item as string;

            if (response == null)
            {
                return;
            }

            // This also skips entries that are empty or hold only spaces.
            if(String.IsNullOrWhiteSpace(response))
            {
                return;
            }

            if(ResponseSelected != null)
                ResponseSelected(response);

            //Cleanup the data + View
            if (listView != null)
            {
                // This runs after subscribers have been told, so they get the tapped text before
                // the list is emptied.
                Items.Clear();
                listView.ItemTemplate = null;
            }
            
        }

        private async System.Threading.Tasks.Task GenerateData(PolarisApi.Tickets.ITicket ticket)
        {
            Items.Clear();

            DatabaseController controller = new DatabaseController();

            String file = App.GetPath(Polaris.Paths.RoutesFile);
            var result = await controller.LoadOrFetchRoutes(file);
            // If the load fails, the method returns here, leaving Items empty with no "ALL ROUTES"
            // entry.
            if (result.Status != GeneralStatus.OK) { return; }


            if (result.Status == GeneralStatus.OK)
            {
                var resp = result.Response as RouteResponse;

                if (resp != null)
                {
                    // For example, "B2", "A1" becomes "A1", "B2".
                    resp.Routes.Sort((a, b) => a.CompareTo(b));
                    foreach (var r in resp.Routes)
                    {
                        Items.Add(r);
                    }
                }
            }

            // This is inserted after sorting, so it stays first.
            Items.Insert(0, "ALL ROUTES");
        }
        
    }
}
