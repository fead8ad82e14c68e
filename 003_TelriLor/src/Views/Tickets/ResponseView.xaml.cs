/*
 * Builds one response-selection block for each sibling of the current ticket and fills the reroute
 * picker with route names. SetContent is the entry point: it stores the ticket, clears the earlier
 * groups and their layouts, asks the ticket manager for the siblings, adds a label, entry and
 * button group for each one, then loads the routes. Each group's button asks the bound
 * TicketViewModel for a response and records the result in that group and its entry. The
 * constructor gives the view model a reference to this view and shows the reroute panel only when
 * routing is allowed.
 */
using PolarisApi;
using PolarisApi.Tickets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telerik.XamarinForms.Input;
using Telerik.XamarinForms.Input.AutoComplete;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ResponseView : ContentView
    {
        // -----------------------------------------------------------------------------------------------------------------------
        // Public Fields
        // -----------------------------------------------------------------------------------------------------------------------

        public ITicket CurrentTicket;

        /// <summary>
        /// Holds one group per rendered sibling, in the same order as the children of respLayout.
        /// SetContent clears both together so the two stay paired.
        /// </summary>
        public List<ResponseGroup> ResponseGroups = new List<ResponseGroup>();

        // -----------------------------------------------------------------------------------------------------------------------
        // Constructors
        // -----------------------------------------------------------------------------------------------------------------------

        public ResponseView()
        {
            InitializeComponent();

            // Initialize the custom filter
            this.autoCompleteView.Filter = new CustomAutoCompleteViewFilter();

            // Wire the focus event
            this.autoCompleteView.Focused += AutoCompleteView_Focused;

            // Connect the binding context
            TicketViewModel viewModel = (TicketViewModel)BindingContext;

            // If no binding context has been set when the constructor runs, the view model is not
            // given a reference to this view here.
            if (viewModel != null)
            {
                viewModel.ResponseView = this;
            }

            // Visibility is read once at construction, so a later change to CanRoute does not show
            // or hide the panel.
            this.reroutePanel.IsVisible = Polaris.TicketManager.CanRoute;
        }

        // -----------------------------------------------------------------------------------------------------------------------
        // Internal Methods
        // -----------------------------------------------------------------------------------------------------------------------

        public async Task SetContent(ITicket t)
        {
            CurrentTicket = t;

            // Clear the response groups and their layouts
            ResponseGroups.Clear();
            // Removes the visual blocks of the previous ticket so they do not stay on screen after
            // the list is emptied.
            this.respLayout.Children.Clear();

            List<ITicket> siblings = await Polaris.TicketManager.GetTicketSiblings(t);

            // A null sibling list leaves the view with no groups, but the routes are still loaded.
            if (siblings != null)
            {
                foreach (ITicket sibling in siblings)
                {
                    CreateResponseGroup((LocateTicket)sibling);
                }
            }

            await LoadRoutes();
        }

        public string DestinationRoute
        {
            get
            {
                // Returns null while nothing is selected in the reroute picker.
                return this.reroute.SelectedItem?.ToString();
            }
        }

        public List<string> Routes
        {
            get;
            set;
        }

        private async Task LoadRoutes()
        {
            // A fresh list is made on every call. If the fetch fails, the method returns before
            // ItemsSource is assigned, so the picker keeps whatever it showed before.
            Routes = new List<string>();

            QuataNex.DatabaseController database = new QuataNex.DatabaseController();
            var fetchResponse = await database.LoadOrFetchRoutes(App.GetPath(Polaris.Paths.RoutesFile));

            if (fetchResponse.Status != QuataNex.GeneralStatus.OK)
            {
                return;
            }

            if (fetchResponse.Status == QuataNex.GeneralStatus.OK)
            {
                RouteResponse routeResponse = (RouteResponse)fetchResponse.Response;

                if (routeResponse != null)
                {
                    // Sorting happens before filtering, so Routes keeps the sorted order.
                    routeResponse.Routes.Sort((a, b) => a.CompareTo(b));

                    foreach (string r in routeResponse.Routes)
                    {
                        // Skips blank entries and the catch-all entry. For example, " all routes "
                        // becomes " ALL ROUTES " after ToUpper and "ALL ROUTES" after Trim, so it
                        // matches and is skipped.
                        if (string.IsNullOrWhiteSpace(r) || r.ToUpper().Trim() == "ALL ROUTES")
                        {
                            continue;
                        }

                        Routes.Add(r);
                    }
                }
            }

            // Set the items source
            this.reroute.ItemsSource = Routes;
        }

        // -----------------------------------------------------------------------------------------------------------------------
        // Private Methods
        // -----------------------------------------------------------------------------------------------------------------------

        private void CreateResponseGroup(LocateTicket ticket)
        {
            // If there is no ticket...skip this
            if (ticket == null)
            {
                return;
            }

            // Each group is a vertical stack holding a label, an entry and a button, and it is
            // added to respLayout below the earlier groups.
            StackLayout layout = new StackLayout();
            layout.Orientation = StackOrientation.Vertical;
            layout.HorizontalOptions = LayoutOptions.FillAndExpand;

            Label responseLabel = new Label();
            responseLabel.Text = string.Format("Response for {0}", ticket.Member);
            responseLabel.Style = (Style)Resources["ResponseLabelStyle"];

            RadEntry respEntry = new RadEntry();
            respEntry.Style = (Style)Resources["ResponseEntryStyle"];
            respEntry.WatermarkText = "You must select a response";
            // The entry is disabled, so its text can only come from the response chosen through
            // the button.
            respEntry.IsEnabled = false;

            RadButton button = new RadButton();
            button.Text = "SELECT RESPONSE";
            button.Style = (Style)Resources["RespondButtonStyle"];

            layout.Children.Add(responseLabel);
            layout.Children.Add(respEntry);
            layout.Children.Add(button);

            this.respLayout.Children.Add(layout);

            // Add it to the response groups list
            ResponseGroup rg = new ResponseGroup();
            rg.Layout = layout;
            rg.Entry = respEntry;
            rg.Button = button;
            // Response stays null until the user picks a response for this ticket.
            rg.Response = null;
            rg.Ticket = ticket;
            ResponseGroups.Add(rg);

            // Add the bind from resp -> updated response
            button.Clicked += (s, e) =>
            {
                // The handler runs on the main thread because it awaits the view model's selection
                // and then updates the entry.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    TicketViewModel viewmodel = (TicketViewModel)BindingContext;

                    if (viewmodel != null)
                    {
                        // Get the response
                        ResponseDefinition resp = await viewmodel.SelectResponseFor();

                        // A null result keeps the text and Response from any earlier choice.
                        if (resp != null)
                        {
                            respEntry.Text = resp.Text;
                            // Moves the cursor back to the start so the beginning of a long
                            // response is visible.
                            respEntry.CursorPosition = 0;
                            rg.Response = resp;
                        }
                    }
                });
            };
        }

        private void AutoCompleteView_Focused(object sender, FocusEventArgs e)
        {
            // Opens the suggestion list as soon as the field gains focus, before anything is
            // typed.
            autoCompleteView.ShowSuggestions();
        }

        private void RespEntry_TextChanged(object sender, TextChangedEventArgs e)
        {

        }
    }
}
