/*
 * Shows and uploads photo attachments for one ticket. SetContent sets the ticket and rebuilds the
 * Photos list from its stored attachments. The camera and gallery buttons both run TakePhoto,
 * which checks camera permission, captures or picks images and passes each one to SendPhoto.
 * SendPhoto queues an Attachment with Polaris.TicketManager, starts its upload and adds a row at
 * the top of the list, while the send button retries every queued attachment. Upload callbacks
 * find rows by Filename and set their status text and icon, and UpdatePicturesLbl recounts the
 * summary label on the main thread.
 */
using Microsoft.AppCenter.Crashes;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using PolarisApi.Attachments;
using PolarisApi.Tickets;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CameraView : ContentView
    {
        /// <summary>
        /// Bound to listView as its ItemsSource. Rows are matched to upload results by Filename,
        /// and only a Status of exactly "Success" counts as uploaded in UpdatePicturesLbl.
        /// </summary>
        public ObservableCollection<PhotoItem> Photos { get; set; }
        /// <summary>
        /// Set by SetContent. TakePhoto refuses to run while it is null, and SendPhoto reads its
        /// Origin and ID for every new attachment.
        /// </summary>
        ITicket CurrentTicket = null;

        /// <summary>
        /// Reset to null at the start of SendPhoto; TakePhoto cancels it when it is set.
        /// </summary>
        CancellationTokenSource cancel = null;

        public CameraView()
        {
            InitializeComponent();

            CameraButton.Clicked += CameraButton_Clicked;
            GalleryButton.Clicked += GalleryButton_Clicked;

            Photos = new ObservableCollection<PhotoItem>();

            // Binding this collection instance means later Add, Insert, Remove and Clear calls
            // show in the list without rebinding.
            listView.ItemsSource = Photos;

            // Starts hidden because the list is still empty here; SetContent and SendPhoto
            // recompute it after changing Photos.
            SendButton.IsVisible = Photos.Count > 0;

            SendButton.Clicked += async delegate (object o, EventArgs e)
            {
                try
                {
                    // Retries every queued attachment and calls back once per attachment. A null
                    // attachment is ignored, and only the first row whose Filename equals the
                    // attachment's path gets the callback text as its Status.
                    await Polaris.TicketManager.SendAllAttachments(
                        // final callback function
                        delegate (IAttachment uploadedAttachment, bool wasSuccess, string txt)
                        {
                            if (uploadedAttachment == null)
                                return;

                            foreach (PhotoItem item in Photos)
                            {
                                if(item.Filename == uploadedAttachment.Filename)
                                {
                                    item.Status = txt;
                                    // A failed upload shows the queued icon rather than a distinct
                                    // error icon.
                                    if (wasSuccess)
                                        item.StatusImage = ImageSource.FromFile("success.png");
                                    else
                                        item.StatusImage = ImageSource.FromFile("queued.png");
                                    break;
                                }
                            }
                        });
                }
                catch(Exception ex)
                {
                    // The error is logged and not rethrown, so the label refresh below still runs
                    // after a failed send.
                    App.TrackError(ex, new Dictionary<string, string>
                    {
                        { "Issue", "Error when attempting to send all attachments manually" },
                        { "Location", "CameraView::SendButton::SendAllAttachments" },
                        { "Where", "CameraView.xaml.cs" },
                    });
                }
                await UpdatePicturesLbl();
            };
        }

        private async void GalleryButton_Clicked(object sender, EventArgs e)
        {
            // TakePhoto is async void, so this returns at once and any failure is handled inside
            // TakePhoto.
            TakePhoto(true);
        }

        /// <summary>
        /// Rewrites picLbl on the main thread from Photos, counting every row whose Status is not
        /// "Success" as queued. For 3 rows with one still queued the text is "3 pictures attached,
        /// 1 queued"; for a single uploaded row it is "1 picture attached".
        /// </summary>
        private async Task UpdatePicturesLbl()
        {
            await Device.InvokeOnMainThreadAsync(delegate ()
            {
                if (Photos.Count > 0)
                {
                    // Count how many have not been uploaded
                    int notuploaded = 0;
                    foreach (PhotoItem a in Photos)
                    {
                        if (a.Status != "Success")
                            notuploaded++;
                    }
                    picLbl.Text = string.Format("{0} picture{1} attached{2}", Photos.Count, (Photos.Count > 1 ? "s" : ""), (notuploaded > 0 ? string.Format(", {0} queued", notuploaded) : ""));
                }
                else
                    picLbl.Text = "No Pictures Attached";
            });
        }

        /// <summary>
        /// Must run before TakePhoto. It stores the ticket, reloads that ticket's attachments and
        /// applies the gallery-access setting. If loading throws, the error is logged and the
        /// existing Photos rows are kept.
        /// </summary>
        public async Task SetContent(ITicket ticket)
        {
            CurrentTicket = ticket;

            List<IAttachment> attachments = null;

            try
            {
                attachments = await Polaris.TicketManager.GetAttachmentsForTicket(ticket);
            }
            catch (Exception ex)
            {
                App.TrackError(ex, new Dictionary<string, string>
                {
                    { "Issue", "Error when getting attachments for ticket" },
                    { "Location", "CameraView::SetContent::GetAttachmentsForTicket" },
                    { "Where", "CameraView.xaml.cs" },
                });
            }

            int notuploaded = 0;

            // Only a successful fetch replaces the list. An empty result clears it, and the label
            // then reads "No Pictures Attached".
            if (attachments != null)
            {
                Photos.Clear();
                foreach (IAttachment attach in attachments)
                {
                    PhotoItem item = new PhotoItem();
                    item.Filename = attach.Filename;
                    item.Image = ImageSource.FromFile(attach.Filename);
                    item.AttachmentID = attach.AttachmentID;

                    // Any positive Uploaded value counts as sent; zero or less leaves the row
                    // queued.
                    if (attach.Uploaded > 0)
                    {
                        item.Status = "Success";
                        item.StatusImage = ImageSource.FromFile("success.png");
                    }
                    else
                    {
                        notuploaded++;
                        item.Status = "Queued";
                        item.StatusImage = ImageSource.FromFile("queued.png");
                    }

                    Photos.Add(item);
                }
                await UpdatePicturesLbl();
            }

            // When the setting is true, users whose Access is zero lose the gallery button, and
            // the camera button moves to column 0 and spans both columns. When the setting is
            // false, button visibility is left as it was.
            if (await Polaris.TicketManager.GetSettingBool("ANDROID_FROMGALLERY_ONLYADMIN", false))
            {
                GalleryButton.IsVisible = Polaris.TicketManager.Access > 0;
                if (!GalleryButton.IsVisible)
                {
                    Grid.SetColumn(CameraButton, 0);
                    Grid.SetColumnSpan(CameraButton, 2);
                }
            }

            SendButton.IsVisible = Photos.Count > 0;
        }

        /// <summary>
        /// Adds one captured or picked photo. It builds the row and the Attachment, queues the
        /// attachment and starts its upload. It then shows the row at the top and, when sendOthers
        /// is true, retries the other queued attachments before flushing deleted ones. A null photo
        /// skips all of this and only refreshes the send button. An error at any step is logged and
        /// ends the work for that photo.
        /// </summary>
        public async Task SendPhoto(MediaFile photo, bool pickInstead, bool sendOthers = true)
        {
            cancel = null;

            if (photo != null)
            {
                try
                {
                    PhotoItem item = new PhotoItem();
                    item.Image = ImageSource.FromFile(photo.Path);
                    item.Filename = photo.Path;
                    item.Status = "Uploading...";
                    item.StatusImage = ImageSource.FromFile("upload.png");

                    // CurrentTicket is dereferenced here, so a null ticket throws and lands in the
                    // outer catch.
                    Attachment attach = new Attachment();
                    attach.Filename = item.Filename;
                    attach.AttachDate = DateTime.UtcNow;
                    attach.Origin = CurrentTicket.Origin;
                    attach.TicketID = CurrentTicket.ID;
                    attach.IsFromGallery = pickInstead;
                    // Camera shots get ShouldDelete set and gallery picks do not;
                    // FlushDeletedAttachments below runs after the sends.
                    attach.ShouldDelete = !pickInstead;
                    await Polaris.TicketManager.QueueAttachment(attach);

                    try
                    {
                        // This call's result is not awaited. Its callback later sets this row's
                        // status and icon, the send button and the label, and only exceptions
                        // thrown while starting the call reach the catch below.
                        Polaris.TicketManager.SendAttachment(attach, async delegate (bool wasSuccess, string txt)
                        {
                            item.Status = txt;
                            if (wasSuccess)
                                item.StatusImage = ImageSource.FromFile("success.png");
                            else
                                item.StatusImage = ImageSource.FromFile("queued.png");

                            SendButton.IsVisible = Photos.Count > 0;

                            await UpdatePicturesLbl();
                        });
                    }
                    catch(Exception ex)
                    {
                        App.TrackError(ex, new Dictionary<string, string>
                        {
                            { "Issue", "Error when attempting to send attachment" },
                            { "Location", "CameraView::SendPhoto::SendAttachment" },
                            { "Where", "CameraView.xaml.cs" },
                        });
                    }

                    // Photos is bound to the list view, so the insert and scroll are posted to the
                    // main thread. Index 0 puts the newest photo first.
                    Device.BeginInvokeOnMainThread(
                        delegate ()
                        {
                            Photos.Insert(0, item);
                            listView.ScrollTo(item, ScrollToPosition.MakeVisible, true);
                        });

                    await UpdatePicturesLbl();

                    // Batch gallery picks pass false, so the retry of other attachments does not
                    // run once per picked photo.
                    if (sendOthers)
                    {
                        try
                        {
                            // Excludes the attachment just sent; each callback updates the
                            // matching row and then the label.
                            await Polaris.TicketManager.SendAllAttachmentsExcept(attach,
                                // callback action
                                async delegate (IAttachment uploadedAttachment, bool wasSuccess, string txt)
                                {
                                    if (uploadedAttachment == null)
                                        return;

                                    foreach (PhotoItem a in Photos)
                                    {
                                        if (a.Filename == uploadedAttachment.Filename)
                                        {
                                            a.Status = txt;
                                            if (wasSuccess)
                                                a.StatusImage = ImageSource.FromFile("success.png");
                                            else
                                                a.StatusImage = ImageSource.FromFile("queued.png");

                                            await UpdatePicturesLbl();

                                            break;
                                        }
                                    }
                                });
                        }
                        catch(Exception ex)
                        {
                            App.TrackError(ex, new Dictionary<string, string>
                            {
                                { "Issue", "Error when attempting to send all other attachments" },
                                { "Location", "CameraView::SendPhoto::SendAllAttachmentsExcept" },
                                { "Where", "CameraView.xaml.cs" },
                            });
                        }
                    }

                    await Polaris.TicketManager.FlushDeletedAttachments();
                }
                catch(Exception ex)
                {
                    App.TrackError(ex, new Dictionary<string, string>
                    {
                        { "Issue", "Error when attempting to send photo" },
                        { "Location", "CameraView::SendPhoto" },
                        { "Where", "CameraView.xaml.cs" },
                    });
                }
            }

            // Runs on every call, including a null photo, so the send button matches the list
            // after a cancelled capture.
            Device.BeginInvokeOnMainThread(delegate ()
            {
                SendButton.IsVisible = Photos.Count > 0;
            });
        }

        /// <summary>
        /// Entry point for both buttons; pickInstead selects the gallery instead of the camera.
        /// Being async void, it cannot be awaited by callers, and it logs every failure itself.
        /// </summary>
        public async void TakePhoto(bool pickInstead = false)
        {
            try
            {
                // Cancel anything thats pending
                if (cancel != null)
                {
                    cancel.Cancel();
                    await Task.Delay(1000);
                }
            }
            catch(Exception ex)
            {
                App.TrackError(ex);
            }

            // Without a ticket no attachment can be built, so the attempt is logged as an error
            // and abandoned; SetContent must have run first.
            if(CurrentTicket == null)
            {
                App.TrackError(new NullReferenceException("CurrentTicket is NULL inside CameraView.xaml.cs::TakePhoto!"));
                return;
            }

            try
            {
                // Camera permission is checked even for gallery picks. If it is not granted, a
                // rationale alert is shown when the platform asks for one, and then the permission
                // is requested. The response replaces status only when it contains the camera
                // entry.
                PermissionStatus status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Camera);
                if(status != PermissionStatus.Granted)
                {
                    if(await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Camera))
                    {
                        await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Need Camera Access", "Polaris needs camera access to take pictures for tickets.", "OK");
                    }

                    var results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Camera });
                    if (results.ContainsKey(Permission.Camera))
                        status = results[Permission.Camera];
                }

                if(status == PermissionStatus.Granted)
                {

                    try
                    {
                        MediaFile photo = null;
                        List<MediaFile> photos = new List<MediaFile>();
                        bool multi = false;
                        try
                        {
                            // The GalleryAttach setting defaults to "MULTIPLE". Multi-select is
                            // used only when the stored value is exactly that, and a failing
                            // lookup leaves multi false.
                            var m = await Settings.Get("GalleryAttach", "MULTIPLE");
                            if (string.IsNullOrEmpty(m)==false && m == "MULTIPLE")
                                multi = true;
                        }
                        catch(Exception)
                        {
                        }

                        // All three paths resize so that neither width nor height exceeds 1024 and
                        // compress at quality 75; the camera path opens the rear camera.
                        if (pickInstead && multi)
                            photos = await CrossMedia.Current.PickPhotosAsync(new PickMediaOptions
                            {
                                RotateImage = true,
                                PhotoSize = Plugin.Media.Abstractions.PhotoSize.MaxWidthHeight,
                                CompressionQuality = 75,
                                MaxWidthHeight = 1024,
                                ModalPresentationStyle = MediaPickerModalPresentationStyle.OverFullScreen,
                            });
                        else if (pickInstead)
                            photo = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions
                            {
                                RotateImage = true,
                                PhotoSize = Plugin.Media.Abstractions.PhotoSize.MaxWidthHeight,
                                CompressionQuality = 75,
                                MaxWidthHeight = 1024,
                                ModalPresentationStyle = MediaPickerModalPresentationStyle.OverFullScreen
                            });
                        else
                            photo = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                            {
                                RotateImage = true,
                                PhotoSize = Plugin.Media.Abstractions.PhotoSize.MaxWidthHeight,
                                CompressionQuality = 75,
                                MaxWidthHeight = 1024,
                                DefaultCamera = CameraDevice.Rear
                            });

                        // In multi-select mode each non-null pick is sent with sendOthers false,
                        // with a 50 ms pause between sends. Otherwise the single result goes to
                        // SendPhoto, and a cancelled capture leaves photo null, so SendPhoto only
                        // refreshes the send button.
                        if (pickInstead && multi)
                        {
                            if (photos != null && photos.Count > 0)
                            {
                                foreach(var picked in photos)
                                {
                                    if (picked != null)
                                    {
                                        await SendPhoto(picked, pickInstead, false);
                                        await Task.Delay(50);
                                    }
                                }
                            }
                        }
                        else
                            await SendPhoto(photo, pickInstead);
                    }
                    catch(Exception ex)
                    {
                        App.TrackError(ex, new Dictionary<string, string>
                        {
                            { "Issue", "Error when attempting to take a photo" },
                            { "Where", "CameraView.xaml.cs" },
                        });
                    }
                }
                else if(status != PermissionStatus.Unknown)
                {
                    // An Unknown status gets no alert; any other status that is not granted tells
                    // the user the camera was denied.
                    await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Camera Denied", "Can not continue, try again.", "OK");
                }
            }
            catch(Exception ex)
            {
                App.TrackError(ex, new Dictionary<string, string>
                {
                    { "Issue", "Error when attempting to get camera permissions" },
                    { "Where", "CameraView.xaml.cs" },
                });
            }
        }

        /// <summary>
        /// Same as the gallery handler but takes the camera path.
        /// </summary>
        private async void CameraButton_Clicked(object sender, EventArgs e)
        {
            TakePhoto();
        }

        /// <summary>
        /// Bound from each row: the row's PhotoItem comes from the sender's BindingContext and is
        /// removed from Photos only. This method makes no TicketManager call and does not refresh
        /// the label or the send button.
        /// </summary>
        void RemovePhoto(object sender, EventArgs e)
        {
            PhotoItem item = (sender as BindableObject).BindingContext as PhotoItem;
            if (item != null)
                Photos.Remove(item);
        }
    }
}
