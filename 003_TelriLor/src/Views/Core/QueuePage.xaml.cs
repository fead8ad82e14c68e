/*
 * Shows the locally queued photo attachments and locate-ticket responses held by
 * Polaris.TicketManager, and lets the user send each queue in bulk. The constructor creates the
 * Photos and Responses collections and binds them to the two list views, so it must run before
 * OnAppearing, which reloads both queues by replacing their contents. The send buttons hand
 * TicketManager a callback per item; the callback finds the matching row, records its outcome and
 * recomputes the counts. UpdateQueueCount derives both labels and button visibilities from the
 * rows not yet marked done.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Plugin.Media;
using PolarisApi.Attachments;
using PolarisApi.Responses;
using Xamarin.Forms;

namespace TelriLor
{
    public partial class QueuePage : ContentPage, INavigationHandler
    {
        public ObservableCollection<PhotoItem> Photos { get; set; }
        public ObservableCollection<ResponseItem> Responses { get; set; }

        /// <summary>
        /// Each time the page appears, both queues are refetched, so items added elsewhere show up
        /// and rows from earlier sends are rebuilt from stored state.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            Device.BeginInvokeOnMainThread(async () =>
            {
                await Load();
            });
        }

        /// <summary>
        /// Responses load before attachments; in LoadResponses, UpdateQueueCount runs before the
        /// new photos exist, and LoadAttachments then sets the picture label itself.
        /// </summary>
        public async Task Load()
        {
            await LoadResponses();
            await LoadAttachments();
        }
        public QueuePage()
        {
            InitializeComponent();
            this.Title = "Queue";

            // The page passes itself as the view model's navigation handler, which is why it
            // implements INavigationHandler.
            this.BindingContext = new MainViewModel { NavigationHandler = this };

            Photos = new ObservableCollection<PhotoItem>();
            Responses = new ObservableCollection<ResponseItem>();

            listView.ItemsSource = Photos;
            respList.ItemsSource = Responses;
            RespButton.Clicked += RespButton_Clicked;
            CameraButton.Clicked += CameraButton_Clicked;
        }

        /// <summary>
        /// Sends every queued response of type "LOCATE"; the callback receives the response,
        /// whether it succeeded and a status text.
        /// </summary>
        private async void RespButton_Clicked(object sender, EventArgs e)
        { 
            await Polaris.TicketManager.SendAllResponses("LOCATE", (resp, wasSuccess, txt) =>
            {
                // A null response has no row to match, so the callback exits before recounting.
                if (resp == null) return;

                foreach (ResponseItem u in Responses)
                {
                    // Rows match on ResponseID and only the first match is updated. A row is
                    // marked done even on failure; only its icon shows whether it was sent, so a
                    // failed row still drops out of the count.
                    if (u.ResponseID == resp.ResponseID)
                    { 
                        u.IsDone = true;
                        u.Status = txt;
                        if (wasSuccess) u.StatusImage = ImageSource.FromFile("success.png");
                        else u.StatusImage = ImageSource.FromFile("queued.png");
                        break;
                    }
                }

                UpdateQueueCount();
            });
        }

        /// <summary>
        /// Same flow as the response button, except photo rows match on Filename instead of an ID.
        /// </summary>
        private async void CameraButton_Clicked(object sender, EventArgs e)
        {
            await Polaris.TicketManager.SendAllAttachments((uploadedAttachment, wasSuccess, txt) =>
            {
                if (uploadedAttachment == null) return;

                foreach (PhotoItem p in Photos)
                {
                    if (p.Filename == uploadedAttachment.Filename)
                    {
                        p.IsDone = true;
                        p.Status = txt;
                        if (wasSuccess) p.StatusImage = ImageSource.FromFile("success.png");
                        else p.StatusImage = ImageSource.FromFile("queued.png");
                        break;
                    }
                }

                UpdateQueueCount();
            });
        }

        public void UpdateQueueCount()
        {
            // Runs on the main thread because the send callbacks update labels and buttons and may
            // not run on it.
            Device.BeginInvokeOnMainThread(() =>
            {
                int n = 0;
                // Only rows not marked done count, e.g. 3 photos with 1 done gives "2 pictures
                // queued"; at n = 1 the plural "s" is dropped.
                foreach (PhotoItem p in Photos) if (!p.IsDone) n++;
                // With nothing pending the send button is hidden, so a send cannot be started on
                // an empty queue.
                if (n > 0)
                {
                    picLbl.Text = $"{n} picture{(n > 1 ? "s" : "")} queued";
                    CameraButton.IsVisible = true;
                }
                else
                {
                    picLbl.Text = "No pictures in queue";
                    CameraButton.IsVisible = false;
                }

                n = 0;
                foreach (ResponseItem r in Responses) if (!r.IsDone) n++;
                if (n > 0)
                {
                    respLbl.Text = $"{n} response{(n > 1 ? "s" : "")} queued";
                    RespButton.IsVisible = true;
                }
                else
                {
                    respLbl.Text = "No responses in queue";
                    RespButton.IsVisible = false;
                } 
            });
        }

        public async Task LoadAttachments()
        {
            List<IAttachment> photos = await Polaris.TicketManager.GetQueuedAttachments();

            // A null list leaves the current rows and labels untouched, whereas an empty list
            // clears them.
            if (photos != null)
            {
                Photos.Clear();

                foreach (IAttachment attachment in photos)
                {
                    PhotoItem photo = new PhotoItem();
                    photo.Filename = attachment.Filename;
                    // The attachment's filename serves both as the thumbnail path and as the key
                    // for matching upload results.
                    photo.Image = ImageSource.FromFile(attachment.Filename);
                    photo.AttachmentID = attachment.AttachmentID;

                    // An Uploaded value above zero counts as sent, so the row starts with the
                    // success status.
                    if (attachment.Uploaded > 0)
                    {
                        photo.Status = "Success";
                        photo.StatusImage = ImageSource.FromFile("success.png");
                    }
                    else
                    {
                        photo.Status = "Queued";
                        photo.StatusImage = ImageSource.FromFile("queued.png");
                    }

                    Photos.Add(photo);
                }

                // This count uses every loaded photo, including those already shown as uploaded.
                if (Photos.Count > 0)
                {
                    picLbl.Text = $"{Photos.Count} picture{(Photos.Count > 1 ? "s" : "")} queued";
                    CameraButton.IsVisible = true;
                }
                else
                {
                    // update label
                    picLbl.Text = "No pictures in queue";
                    CameraButton.IsVisible = false;
                }
            }
         
        }

        public async Task LoadResponses()
        {
            List<IResponse> responses = await Polaris.TicketManager.GetQueuedResponses("LOCATE");

            if (responses != null)
            {
                Responses.Clear();

                foreach (IResponse response in responses)
                {
                    // A direct cast, so any queued response that is not a LocateTicketResponse
                    // throws InvalidCastException and stops the load.
                    LocateTicketResponse locResponse = (LocateTicketResponse)response;

                    ResponseItem responseItem = new ResponseItem();
                    responseItem.ResponseID = response.ResponseID;
                    responseItem.ResponseDate = response.ResponseDate;
                    responseItem.TicketID = response.ID;
                    responseItem.Response = locResponse.Response;
                    responseItem.BorderColor = locResponse.BorderColor;
                    responseItem.TextColor = locResponse.TextColor;
                    responseItem.Color = locResponse.Color;
                    responseItem.Ticket = locResponse.Ticket;
                    responseItem.Description = locResponse.Description;
                    // Every loaded response starts as queued, with IsDone left unset.
                    responseItem.Status = "Queued";
                    responseItem.StatusImage = ImageSource.FromFile("queued.png");

                    Responses.Add(responseItem);
                }

                UpdateQueueCount();
            }

            // Runs even when the fetch returned null, rebinding the list to the same collection.
            respList.ItemsSource = Responses;
            OnPropertyChanged("respList");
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
