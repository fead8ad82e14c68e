/*
 * Backs a paged ticket list shown in a carousel, where each TicketListDataPage holds up to
 * MaxTicketsPerPage items built from Polaris.TicketManager tickets. The page count follows the
 * filter's ticket total. Pages load lazily as the carousel position changes, always the current
 * page plus the next one. A Loaded/Dirty pair on each page decides whether a load must run again.
 * The refresh command downloads new data and marks every page dirty, and changes to Pages are
 * posted to the main thread.
 */
using CarouselView.FormsPlugin.Abstractions;
using PanCardView.EventArgs;
using PanCardView.Processors;
using Polaris;
using PolarisApi.Tickets;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Telerik.XamarinForms.Common;
using Telerik.XamarinForms.Primitives;
using Xamarin.Forms;

namespace TelriLor
{
    public class TicketListDataItem : System.ComponentModel.INotifyPropertyChanged
    {

        public string Origin { get; set; }
        public long ID { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Other { get; set; }
        public string OtherRight { get; set; }
        public string Color { get; set; }
        public string TextColor { get; set; }
        public string BorderColor { get; set; }
        public string Member { get; set; }
        public string DueBy { get; set; }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public void CallPropertyChanged()
        {
            // Only "Title" is announced, whichever field changed.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Title"));
        }
    }

    public class TicketListDataPage : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// LoadPage assigns a new collection here without raising a change, so CallPropertyChanged
        /// must follow for bindings to see it.
        /// </summary>
        public ObservableCollection<TicketListDataItem> Items { get; set; } = new ObservableCollection<TicketListDataItem>();

        /// <summary>
        /// Position of the page within Pages, taken from Pages.Count when the page is appended.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// When Loaded is true and Dirty is false, LoadPage skips the page. Dirty forces the next
        /// load to start from an empty item list.
        /// </summary>
        public bool Loaded { get; set; }

        public bool Dirty { get; set; }

        public TicketListDataPage() { }

        public TicketListDataPage(int index)
        {
            Index = index;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public void CallPropertyChanged()
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Items"));
        }
    }

    public class TicketListViewModel : Telerik.XamarinForms.Common.NotifyPropertyChangedBase
    {

        public ObservableCollection<TicketListDataPage> Pages { get; set; }

        public Polaris.ITicketFilter Filter;

        public CarouselView.FormsPlugin.Abstractions.CarouselViewControl view;

        public bool Dirty;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public bool ShowFiltered { get => _showFiltered; set {
                if(_showFiltered != value)
                {
                    _showFiltered = value;
                    OnPropertyChanged("ShowFiltered");
                }
            } }
        

        /// <summary>
        /// Default page size, replaced by the "TicketsPerPage" setting once the constructor's
        /// main-thread task runs.
        /// </summary>
        public int MaxTicketsPerPage = 25;

        public TicketListViewModel()
        {

        }

        public RadBusyIndicator BusyIndicator;
        /// <summary>
        /// Needs a non-null pageView and filter, since the view's position is clamped on refresh
        /// and the filter supplies the ticket total.
        /// </summary>
        public TicketListViewModel(CarouselView.FormsPlugin.Abstractions.CarouselViewControl pageView, ITicketFilter filter)
        {
            Filter = filter;
            view = pageView;

            pageView.PositionSelected += onPositionChanged;

            Pages = new ObservableCollection<TicketListDataPage>();


            // Queued on the main thread, so the constructor returns before the setting is read and
            // before pages 0 and 1 load. ShowFiltered below is set first.
            Device.BeginInvokeOnMainThread(async () =>
            {
                Polaris.TicketManager.TicketsPerPage = await Settings.GetInt("TicketsPerPage",25);
                MaxTicketsPerPage = Polaris.TicketManager.TicketsPerPage;
                await RefreshPages();
                await LoadPageAndAdjacent(0);
            });

            // True only for search results.
            ShowFiltered = filter is FilterSearch;
        }



        public async Task Reload(bool clearAll = false)
        {
            // Marking every page dirty makes the next LoadPage of each one rebuild its items. Only
            // the current and next page reload now; the others reload when the carousel reaches
            // them.
            foreach(var page in Pages)
            {
                page.Dirty = true;
            }

            await RefreshPages();
        }




        private async Task RefreshPages()
        {
            var TotalTickets = await Filter.GetTicketTotal();
            if (Polaris.TicketManager.CurrentPage != null && Polaris.TicketManager.CurrentPage is TicketListPage)
            {
                ((TicketListPage)Polaris.TicketManager.CurrentPage).UpdateTitle(TotalTickets);
            }

            //refresh number of pages that exist
            var pageCount = (int)Math.Ceiling((double)TotalTickets / (double)MaxTicketsPerPage);

            // For example, 60 tickets at 25 per page gives ceil(2.4) = 3 pages. 0 tickets gives 0,
            // which is raised to 1 so the carousel always has a page.
            if (pageCount <= 0)
            {
                pageCount = 1;
            }

            //we have to update pages on the UI thread to keep the carousel happy
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Pages are appended or trimmed at the end only, so surviving pages keep their
                // items and flags, and each new page's Index equals its position. This block runs
                // after RefreshPages has already returned to its caller.
                if (pageCount != Pages.Count) {
                    while (Pages.Count < pageCount)
                    {
                        Pages.Add(new TicketListDataPage(Pages.Count));
                    }

                    while (Pages.Count > pageCount)
                    {
                        Pages.RemoveAt(Pages.Count - 1);
                    }
                }

                // If the list shrank below the carousel's position, the carousel moves to the last
                // page, or to 0.
                if (view.Position >= Pages.Count)
                {
                    view.Position = Math.Max(0, Pages.Count - 1);
                }

                await LoadPageAndAdjacent(CurrentPageIdx);
            });
        }

        private async void onPositionChanged(object sender, PositionSelectedEventArgs e)
        {
            // Only a real position change triggers a load; CurrentPageIdx is also used for the
            // load after every refresh.
            if (e.NewValue != CurrentPageIdx)
            {
                CurrentPageIdx = e.NewValue;
                await LoadPageAndAdjacent(CurrentPageIdx);
            }
        }

        private async void onPageChanged(object sender, ItemSwipedEventArgs e)
        {
            if (e.Index != CurrentPageIdx)
            {
                CurrentPageIdx = e.Index;
                await LoadPageAndAdjacent(CurrentPageIdx);
            }
        }

        private int CurrentPageIdx;
        private bool _isRefreshing;
        private bool _showFiltered;

        // always load current page and next page
        private async Task LoadPageAndAdjacent(int pageidx)
        {
            //preload current page
            await LoadPage(pageidx, MaxTicketsPerPage);
            //preload next page
            await LoadPage(pageidx + 1, MaxTicketsPerPage);
        }

        /// <summary>
        /// Indexes outside Pages are ignored, which lets LoadPageAndAdjacent ask for the page after
        /// the last one.
        /// </summary>
        private async Task LoadPage(int pageidx, int itemsPerPage)
        {
            try
            {
                if (pageidx >= Pages.Count || pageidx < 0) { return; }

                var page = Pages[pageidx];

                if (page == null || (page.Loaded && !page.Dirty)) { return; }

                //wipe it out if it's dirty
                if (page.Dirty)
                {
                    // Replacing the collection rather than clearing it gives the page a fresh
                    // instance; the view learns of it through CallPropertyChanged at the end.
                    page.Items = new ObservableCollection<TicketListDataItem>();
                }

                //fetch our tickets, and attempt to sort on them
                var ticketsOnPage = await Polaris.TicketManager.GetTicketPage(pageidx, itemsPerPage);

                var totalCount = 0;

                //Load our next page of tickets!
                if (ticketsOnPage == null)
                {
                    Polaris.Polaris.Log("ticketsOnPage is null in TicketListViewModel::LoadPage");
                    // The page stays not loaded, so the next visit to it tries again.
                    return;
                }

                //add ticket elements, skipping any that have risen to our visible array already
                foreach (var ticket in ticketsOnPage)
                {
                    if (ticket != null)
                    {
                        var alreadyExists = false;
                        // see if we already have seen on our Page (this can happen on sorts)
                        foreach (var item in page.Items)
                        {
                            // Duplicates are matched by title only, so a ticket whose title
                            // already appears on this page is skipped.
                            if (item.Title == ticket.GetTitle())
                            {
                                alreadyExists = true;
                                totalCount++;
                                break;
                            }
                        }

                        //if we haven't seen this ticket on Page, add it
                        if (!alreadyExists)
                        {
                            var tld = new TicketListDataItem()
                            {
                                ID = ticket.ID,
                                Origin = ticket.Origin,
                                Title = ticket.GetTitle(),
                                Description = ticket.GetDesc(),
                                Other = ticket.GetOther(),
                                Member = ticket.GetTitleRight(),
                                DueBy = ticket.DueDate.ToString("MM/dd"),
                                OtherRight = ticket.GetOtherRight()
                            };

                            // Legend colors are copied as given. The border is the fill darkened
                            // by 0.1 luminosity and written as #AARRGGBB.
                            var col = Polaris.TicketManager.GetTicketLegend(ticket);
                            if (col != null)
                            {
                                var c = ColorUtils.FromHtml(col.Color);
                                c = c.AddLuminosity(-0.1);
                                tld.Color = col.Color;
                                tld.TextColor = col.TextColor;
                                tld.BorderColor = ColorUtils.ColorToHex(c);
                            }

                            page.Items.Add(tld);
                        }
                    }
                }

                // The change notice is posted to the main thread, while Loaded and Dirty are set
                // right away on the current thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    page.CallPropertyChanged();
                });

                page.Loaded = true;
                page.Dirty = false;
            }
            catch (Exception e)
            {
                // Failures are only logged. The page keeps its earlier Loaded and Dirty values, so
                // it is tried again if it was not loaded or still dirty.
                Polaris.Polaris.Log(e, "Exception thrown in TicketListViewModel::LoadPage; " + e.Message);
            }
        }

        public bool IsRefreshing
        {
            get { return _isRefreshing; }
            set
            {
                // Raised on every assignment, with no equality check, and mirrored to the busy
                // indicator when one is attached.
                _isRefreshing = value;
                if (BusyIndicator != null)
                {
                    BusyIndicator.IsBusy = value;
                }
                OnPropertyChanged("IsRefreshing");
            }
        }

        /// <summary>
        /// A new Command is created on each read of this property. IsRefreshing is reset afterwards
        /// because RefreshData catches its own exceptions.
        /// </summary>
        public Command RefreshCommand => new Command(async () =>
        {


            IsRefreshing = true;

            await RefreshData();

            IsRefreshing = false; });

        private async Task RefreshData()
        {
            try
            {

                //Refresh our routes
                var routes = await new QuataNex.DatabaseController().FetchRoutes(App.GetPath(Polaris.Paths.RoutesFile));

                //refresh our originators
                await Polaris.TicketManager.LoadOriginators(App.GetPath(Polaris.Paths.OriginatorFile));

                //download tickets?
                await App.DownloadMissingTickets();

                var newtix = await Polaris.TicketManager.DownloadTicketIndices();
                var newTixRetrieved = 0;
                // Keeps downloading batches until a call reports no new tickets (zero or less).
                do
                {
                    newTixRetrieved = await Polaris.TicketManager.DownloadTickets();
                } while (newTixRetrieved > 0);

                {
                    //need to force all of our visible pages to re-render
                    await Reload();
                }
            }
            catch (Exception e)
            {
                // An error stops the remaining steps, so a failed download also skips the page
                // reload.
                App.TrackError(e);
            }
        }
    }
}
