/*
 * Acts as the application root: the constructor hooks the Polaris library's file paths and logging
 * into this class, wires ApiController reauthorization, sets the endpoints file path and shows a
 * permissions page first. Initialize starts AppCenter, then a three-minute timer that uploads
 * queued responses and attachments and, while logged in, re-checks the login; it then makes the
 * login page the navigation root. OnStart wipes stored settings except the credentials after a
 * crash in the previous session, then subscribes the ErrorHandler and TicketManager handlers,
 * which feed TrackError and UploadImage. Static helpers cover permission prompts, device logging
 * through a platform service, page navigation, and ticket and route downloads through
 * TicketManager.
 */
using Microsoft.AppCenter;
using Microsoft.AppCenter.Crashes;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using PolarisApi;
using PolarisApi.Attachments;
using PolarisApi.Responses;
using QuataNex;
using QuataNex.Controllers;
using TelriLor.LoginPage;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Plugin.Permissions;
// From the Xamarin team:
// https://github.com/xamarin/Xamarin.Essentials
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Polaris;

namespace TelriLor
{
    public partial class App : Application
    {
        /// <summary>
        /// Platform log service, looked up lazily from DependencyService by the first LogToDevice,
        /// LogErrorToDevice or LogExceptionToDevice call. While no implementation is registered it
        /// stays null, so every later call repeats the lookup and the message is dropped.
        /// </summary>
        static ILogService DeviceLog;

        DateTime LastNotificationTime = DateTime.MinValue;

        public App()
        {
            InitializeComponent();

            // Using the new calls from Rensaren
            Polaris.Polaris.OnGetPath += Rensaren_OnGetPath;
            // OnLog and OnLogError send Polaris output to both the console and the device log.
            // OnGetPath makes Polaris place its files in the same Rensaren folder that GetPath
            // builds.
            Polaris.Polaris.OnLog += Rensaren_OnLog;
            Polaris.Polaris.OnLogError += Rensaren_OnLogError;

            // When ApiController asks to reauthorize, onReauthorize rebuilds its AuthInfo from the
            // stored credentials and current device details.
            ApiController.Reauthorize += onReauthorize;
            // The platform name is stored upper-case, so Android becomes "ANDROID" and iOS becomes
            // "IOS", the same strings GetPlatform returns.
            EndpointController.Platform = DeviceInfo.Platform.ToString().ToUpper();

            // re-establish the endpoints file path before starting the LoginPage
            // so that token requests don't fail due to missing endpoints
            if (string.IsNullOrWhiteSpace(EndpointManager.Path))
            {
                // GetPath also creates the Rensaren folder, so the directory exists before
                // EndpointManager reads or writes the file.
                EndpointManager.Path = GetPath("endpoints.json");
            }

            // The app opens on PermissionsPage inside a NavigationPage. SetPage later swaps the
            // root of this same navigation stack.
            MainPage = new NavigationPage(new PermissionsPage());
        }

        /// <summary>
        /// Shows an alert on the current main page and completes when the user taps the button.
        /// Current.MainPage must already be set.
        /// </summary>
        public static async Task DisplayMessage(string title, string msg, string btn = "OK")
        {
            await Current.MainPage.DisplayAlert(title, msg, btn);
        }

        /// <summary>
        /// This runs as a plain synchronous callback, so the async settings and install ID lookups
        /// are waited on through Result. Any failure is reported through TrackError, and AuthInfo
        /// then keeps its previous value.
        /// </summary>
        private void onReauthorize()
        {
            try
            {
                // Missing credentials arrive as empty strings because of the Settings defaults.
                ApiController.AuthInfo = new ApiController.AuthenticationData()
                {
                    Username = Settings.Get("Username", "").Result,
                    Password = Settings.Get("Password", "").Result,
                    InstallID = AppCenter.GetInstallIdAsync().Result.ToString(),
                    Platform = GetPlatform(),
                    Version = AppInfo.VersionString,
                    Data = GetDeviceInfo()
                };
            }
            catch (Exception ex)
            {
                TrackError(ex);
            }
        }

        /// <summary>
        /// Checks statuses through Plugin.Permissions without prompting. It returns true only when
        /// all seven statuses are Granted, and false at the first other status or on any exception.
        /// </summary>
        public static async Task<bool> HasPermissions()
        {
            try
            {
                var permissions = new List<Plugin.Permissions.Abstractions.PermissionStatus>();
                permissions.Add(await CrossPermissions.Current.CheckPermissionStatusAsync<StoragePermission>());
                permissions.Add(await CrossPermissions.Current.CheckPermissionStatusAsync<CameraPermission>());
                permissions.Add(await CrossPermissions.Current.CheckPermissionStatusAsync<PhotosPermission>());
                permissions.Add(await CrossPermissions.Current.CheckPermissionStatusAsync<MediaLibraryPermission>());
                permissions.Add(await CrossPermissions.Current.CheckPermissionStatusAsync<LocationPermission>());
                permissions.Add(await CrossPermissions.Current.CheckPermissionStatusAsync<LocationAlwaysPermission>());
                permissions.Add(await CrossPermissions.Current.CheckPermissionStatusAsync<LocationWhenInUsePermission>());

                foreach (var permission in permissions)
                {
                    // Any value other than Granted ends the check with false, even if the
                    // remaining statuses are granted.
                    if (permission != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                        return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                TrackError(ex,
                    new Dictionary<string, string>
                    {
                        { "Location", "App::HasPermissions" },
                        { "Error", ex.Message }
                    });
            }

            return false;
        }

        /// <summary>
        /// Uses Xamarin.Essentials Permissions, unlike HasPermissions. It checks first and shows
        /// the system prompt only when access is not already granted. Both calls run inside the
        /// main-thread lambda, and the captured status is read only after that lambda completes.
        /// </summary>
        public static async Task<bool> RequestStoragePermission()
        {
            try
            {
                // Stays Unknown until the main-thread lambda assigns it; any result other than
                // Granted falls through to return false.
                PermissionStatus status = PermissionStatus.Unknown;
                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
                    if (status != PermissionStatus.Granted)
                    {
                        status = await Permissions.RequestAsync<Permissions.StorageWrite>();
                    }
                });

                if (status == PermissionStatus.Granted)
                    return true;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }

            return false;
        }

        /// <summary>
        /// Same check-then-request pattern as RequestStoragePermission, applied to the camera.
        /// </summary>
        public static async Task<bool> RequestCameraPermission()
        {
            try
            {
                PermissionStatus status = PermissionStatus.Unknown;
                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    status = await Permissions.CheckStatusAsync<Permissions.Camera>();
                    if (status != PermissionStatus.Granted)
                    {
                        status = await Permissions.RequestAsync<Permissions.Camera>();
                    }
                });

                if (status == PermissionStatus.Granted)
                    return true;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }

            return false;
        }

        /// <summary>
        /// Requests only when-in-use location, while HasPermissions also requires the always-on and
        /// general location statuses to be Granted.
        /// </summary>
        public static async Task<bool> RequestLocationPermission()
        {
            try
            {
                PermissionStatus status = PermissionStatus.Unknown;

                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
                    if (status != PermissionStatus.Granted)
                    {
                        status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                    }
                });

                if (status == PermissionStatus.Granted)
                    return true;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }

            return false;
        }

        /// <summary>
        /// Same check-then-request pattern, applied to photo library access.
        /// </summary>
        public static async Task<bool> RequestPhotosPermission()
        {
            try
            {
                PermissionStatus status = PermissionStatus.Unknown;

                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    status = await Permissions.CheckStatusAsync<Permissions.Photos>();
                    if (status != PermissionStatus.Granted)
                    {
                        status = await Permissions.RequestAsync<Permissions.Photos>();
                    }
                });
                
                if (status == PermissionStatus.Granted)
                    return true;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }

            return false;
        }

        /// <summary>
        /// Prompts for storage, camera, photos and location in that order, and each request waits
        /// for the previous one to finish. An exception returns whatever ret held at that point.
        /// </summary>
        public static async Task<bool> RequestAllPermissions()
        {
            bool ret = false;

            try
            {
                ret = await RequestStoragePermission();
                // The non-short-circuit & still awaits every later request after a refusal, so the
                // user sees all prompts. For example, storage denied gives false & true & true &
                // true, which is false.
                ret = ret & await RequestCameraPermission();
                ret = ret & await RequestPhotosPermission();
                ret = ret & await RequestLocationPermission();
            }
            catch (Exception ex)
            {
                TrackError(ex,
                    new Dictionary<string, string>
                    {
                        { "Location", "App::RequestAllPermissions" },
                        { "Error", ex.Message }
                    });
            }

            return ret;
        }

        /// <summary>
        /// Blank or whitespace-only messages are not written.
        /// </summary>
        public static void LogToDevice(string message)
        {
            if (DeviceLog == null)
            {
                DeviceLog = DependencyService.Get<TelriLor.ILogService>();
            }

            if (DeviceLog != null && !string.IsNullOrWhiteSpace(message))
            {
                DeviceLog.Log(message);
            }
        }

        public static void LogErrorToDevice(string message)
        {
            if (DeviceLog == null)
            {
                DeviceLog = DependencyService.Get<TelriLor.ILogService>();
            }

            if (DeviceLog != null && !string.IsNullOrWhiteSpace(message))
            {
                DeviceLog.LogError(message);
            }
        }

        /// <summary>
        /// Unlike the two methods above, this forwards the exception whatever the message contains,
        /// including an empty or blank message.
        /// </summary>
        public static void LogExceptionToDevice(Exception ex, string message)
        {
            if (DeviceLog == null)
            {
                DeviceLog = DependencyService.Get<TelriLor.ILogService>();
            }

            if (DeviceLog != null)
            {
                DeviceLog.LogException(ex, message);
            }
        }

        /// <summary>
        /// Writes the caller's message and the exception text to the console, then passes the full
        /// exception to the device log.
        /// </summary>
        private void Rensaren_OnLogError(Exception ex, string message)
        {
            Console.WriteLine(message);
            Console.WriteLine(ex.Message);
            LogExceptionToDevice(ex, message);
        }

        private void Rensaren_OnLog(string message)
        {
            Console.WriteLine(message);
            LogToDevice(message);
        }

        /// <summary>
        /// Lets Polaris resolve bare file names into the folder that GetPath builds.
        /// </summary>
        private String Rensaren_OnGetPath(string file)
        {
            return GetPath(file);
        }

        /// <summary>
        /// Runs AppCenter's async crash query to completion on the calling thread, so OnStart can
        /// branch on the result synchronously.
        /// </summary>
        bool HasCrashed()
        {
            return AsyncHelpers.RunSync(async () => { return await Crashes.HasCrashedInLastSessionAsync(); });
        }

        protected override void OnStart()
        {
            // make sure that EndpointManager.Path gets re-established after a clear
            // because we will need the token and location endpoints
            if (string.IsNullOrWhiteSpace(EndpointManager.Path))
            {
                EndpointManager.Path = GetPath("endpoints.json");
            }

            // After a crash in the previous session, every setting except the credentials is wiped
            // (see ClearData). OnStart waits for the wipe to finish before subscribing the
            // handlers below.
            bool bHasCrashed = HasCrashed();
            if (bHasCrashed)
            {
                AsyncHelpers.RunSync(async () => { await ClearData(); return true; });
            }

            // ErrorHandler errors go to TrackError, and TicketManager upload requests go to
            // UploadImage. Both subscriptions happen only after the crash cleanup has run.
            ErrorHandler.LogError += ErrorHandler_LogError;
            TicketManager.UploadAttachment += TicketManager_UploadAttachment;
        }

        public void SetupAppCenter()
        {
            // fix for AppCenter.Configured bug that is not being reported
            // https://github.com/Microsoft/appcenter/issues/487
            var fixit = AppCenter.Configured;

            Crashes.ShouldProcessErrorReport = (ErrorReport report) => { return true; }; // this is the default implementation
            // Both send callbacks only print the last endpoint used under ApiController's endpoint
            // name; the report itself is not read.
            Crashes.SentErrorReport += (sender, e) =>
            {
                Console.WriteLine(String.Format("Endpoint: {0}", EndpointManager.GetLastEndpoint(ApiController.EndpointName)));
            };
            Crashes.FailedToSendErrorReport += (sender, e) =>
            {
                Console.WriteLine(String.Format("Endpoint: {0}", EndpointManager.GetLastEndpoint(ApiController.EndpointName)));
            };

            try
            {
                // Starts Analytics and Crashes with one app secret string per platform. A failure
                // is logged through Polaris instead of being rethrown, so Initialize continues to
                // the timer and page setup.
                AppCenter.Start(
                      "android=ANDROID_APP_SECRET_PLACEHOLDER;" +
                      "ios=IOS_APP_SECRET_PLACEHOLDER",
                      typeof(Analytics),
                      typeof(Crashes)
                );
            }
            catch (Exception ex)
            {
                Polaris.Polaris.Log(ex, "AppCenter.Start threw an exception in App::Initialize; " + ex.Message);
            }
        }

        public void Initialize()
        {
            // AppCenter is started before the timer and the page switch, so the TrackError calls
            // made later report through an already started Crashes.
            SetupAppCenter();

            // Activate the cycle...
            Xamarin.Forms.Device.StartTimer(TimeSpan.FromMinutes(3), () =>
            {
                // The timer callback only queues the cycle on the thread pool and returns at once.
                // The cycle uploads queued responses, then attachments, and calls UpdateStatus
                // only while the LoggedIn setting is true.
                Task.Run(async () =>
                {
                    await SendAllResponses();
                    await SendAllAttachments();

                    bool isLoggedIn = await Settings.GetBool("LoggedIn", false);
                    if (isLoggedIn)
                    {
                        await UpdateStatus();
                    }
                    LogToDevice("Ran cycle...");
                });

                // Returning true keeps the timer repeating every three minutes.
                return true;
            });

            // Set the login page as the starting page
            SetPage<LoginPage.LoginPage>();
            LogToDevice("Initialized...");
        }

        /// <summary>
        /// Reads the credentials before Settings.Clear so they survive the wipe. For example,
        /// Username "a" is read, cleared, then written back as "a", while every other key is gone.
        /// </summary>
        public async Task ClearData()
        {
            string user = await Settings.Get("Username", "");
            string pass = await Settings.Get("Password", "");

            await Settings.Clear();

            // Restore...
            await Settings.Set("Username", user);
            await Settings.Set("Password", pass);
        }

        /// <summary>
        /// Fills the device fields from Xamarin.Essentials. If a property throws, the error is
        /// tracked and the partly filled DeviceData is returned instead of null.
        /// </summary>
        public static DeviceData GetDeviceInfo()
        {
            DeviceData data = new DeviceData();
            try
            {
                data.Model = DeviceInfo.Model;
                data.Manufacturer = DeviceInfo.Manufacturer;
                data.Name = DeviceInfo.Name;
                data.Version = DeviceInfo.VersionString;
                data.Platform = DeviceInfo.Platform.ToString();
                data.Idiom = DeviceInfo.Idiom.ToString();
            }
            catch (Exception ex)
            {
                TrackError(ex);
            }

            return data;
        }

        /// <summary>
        /// The callback prints the file name whenever an attachment object is passed back;
        /// wasSuccess and txt are not read.
        /// </summary>
        public async Task SendAllAttachments()
        {
            await TicketManager.SendAllAttachments((uploadedAttachment, wasSuccess, txt) =>
            {
                if (uploadedAttachment != null)
                {
                    Console.WriteLine("Attachment uploaded: " + uploadedAttachment.Filename);
                }
            });
        }

        /// <summary>
        /// Reports to AppCenter, then writes a framed block to the device log: the exception, the
        /// properties as JSON (or a fixed marker when none are given) and a stack trace. The stack
        /// comes from new StackTrace() here, so it shows where TrackError was called, not where ex
        /// was thrown.
        /// </summary>
        public static void TrackError(Exception ex, IDictionary<string, string> prop = null, params ErrorAttachmentLog[] attachments)
        {
            try
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex, prop, attachments);

                string props = "App::TrackError called";
                if (prop != null)
                {
                    // For example, { Location: App::SetPage } is written as
                    // {"Location":"App::SetPage"}.
                    props = JsonConvert.SerializeObject(prop);
                }

                string stack = (new StackTrace()).ToString();
                LogErrorToDevice("============================");
                LogExceptionToDevice(ex, "EXCEPTION OCCURRED");
                LogErrorToDevice(props);
                LogErrorToDevice(stack);
                LogErrorToDevice("============================");
            }
            catch
            {
                // app center is not this important, but we don't want anything
                // to prevent the call to the backup device logging code
            }
        }

        /// <summary>
        /// Logs in again with the stored credentials, passing the "STATUS" and "LOCATE" arguments.
        /// Only an OK call whose response reports not authenticated clears LoggedIn and pushes the
        /// login page. A failed call or an authenticated response leaves everything unchanged.
        /// </summary>
        public async Task UpdateStatus()
        {
            string username = await Settings.Get("Username", "");
            string password = await Settings.Get("Password", "");

            // re-establish the endpoints file path before starting the LoginPage
            // so that LoginApp doesn't fail due to missing endpoints
            if (string.IsNullOrWhiteSpace(EndpointManager.Path))
            {
                EndpointManager.Path = GetPath("endpoints.json");
            }

            LoginController login = new LoginController();
            LoginResult res = await login.LoginApp(username, password, GetPlatform(),
                (await AppCenter.GetInstallIdAsync()).ToString(),
                GetDeviceInfo(),
                AppInfo.VersionString, "STATUS", "LOCATE");

            if (res.Status == LoginStatus.OK)
            {
                LoginResponse loginresult = res.Response;
                DatabaseController db = new DatabaseController();
                if (loginresult.Authenticated == false)
                {
                    // Setting LoggedIn to false first means later timer cycles skip UpdateStatus
                    // until the flag is set again.
                    await Settings.Set("LoggedIn", false);
                    SwitchPage(new LoginPage.LoginPage());
                }
            }

            return;
        }

        /// <summary>
        /// Passes "LOCATE" to TicketManager. The callback prints origin and ID for each response it
        /// is handed, for example "Response uploaded: X/42" for origin X and ID 42.
        /// </summary>
        public async Task SendAllResponses()
        {
            await TicketManager.SendAllResponses("LOCATE", (resp, wasSuccess, txt) =>
            {
                if (resp != null)
                {
                    Console.WriteLine(String.Format("Response uploaded: {0}/{1}", resp.Origin, resp.ID));
                }
            });
        }

        /// <summary>
        /// Handles one upload that TicketManager requests. A missing file is removed from the
        /// queue. Otherwise the file is posted as multipart form data, and only an HTTP 200 marks
        /// the attachment uploaded and reports "Success". Any other status reports "Queued" and
        /// leaves the attachment unmarked.
        /// </summary>
        private async Task UploadImage(IAttachment attachment, Action<bool, string> callback)
        {
            try
            {
                // A file that no longer exists on disk cannot be sent, so its queue entry is
                // dropped and the callback is not invoked.
                if (!File.Exists(attachment.Filename))
                {
                    await TicketManager.RemoveAttachment(attachment);
                    return;
                }

                string url = await ApiController.GetUrl("UPLOAD_V1");

                using var content = new MultipartFormDataContent();
                var ms = File.OpenRead(attachment.Filename);
                // The form fields are blob (the file content with its name in quotes), ticketid,
                // origin and the three-letter platform code. The token is sent in the
                // X-Authorization content header.
                content.Add(new StreamContent(ms), "blob", "\"" + Path.GetFileName(attachment.Filename) + "\"");
                content.Add(new StringContent(attachment.TicketID.ToString()), "ticketid");
                content.Add(new StringContent(attachment.Origin), "origin");
                content.Add(new StringContent(App.GetPlatformAbbrev()), "platform");
                content.Headers.Add("X-Authorization", ApiController.Token);
                HttpResponseMessage msg = null;
                try
                {
                    // If the client returned by HttpFactory throws ObjectDisposedException, the
                    // same content is posted once more to url with a new HttpClient.
                    msg = await HttpFactory.Get(url).PostAsync("", content);
                }
                catch (ObjectDisposedException)
                {
                    using HttpClient client = new HttpClient();
                    msg = await client.PostAsync(url, content);
                }

                if (msg != null && msg.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    await TicketManager.AttachmentUploaded(attachment, true);

                    if (callback != null)
                        callback(true, "Success");
                }
                else if (msg != null && msg.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // A 401 and every other non-OK status give the same "Queued" report, and
                    // AttachmentUploaded is not called.
                    if (callback != null)
                        callback(false, "Queued");
                }
                else
                {
                    if (callback != null)
                        callback(false, "Queued");
                }
                msg?.Dispose();
            }
            catch (Exception ex)
            {
                // Exceptions are tracked, but the callback is not invoked, so the caller gets no
                // result in that case.
                TrackError(ex,
                    new Dictionary<string, string>
                {
                    { "Issue", "Error when attempting to upload attachment" },
                    { "Where", "App.xaml.cs" }
                });
            }
        }

        /// <summary>
        /// Handles TicketManager's UploadAttachment event. The upload is started on the thread pool
        /// and not awaited, so this method returns before the result is known and the callback
        /// reports it later.
        /// </summary>
        private void TicketManager_UploadAttachment(IAttachment attachment, Action<bool, string> callback)
        {
            try
            {
                Task.Run(async () =>
                {
                    await UploadImage(attachment, callback);
                   });
            }
            catch (Exception ex)
            {
                TrackError(ex,
                    new Dictionary<string, string>
                {
                    { "Issue", "Error when attempting to upload attachment" },
                    { "Where", "App.xaml.cs" }
                });
            }
        }

        /// <summary>
        /// Passes ErrorHandler reports to TrackError, with the message under the "Issue" key.
        /// </summary>
        private void ErrorHandler_LogError(Exception ex, string message)
        {
            TrackError(ex, new Dictionary<string, string>
            {
                { "Issue", message }
            });
        }

        /// <summary>
        /// Builds InternalFolder/Rensaren/file and creates the folder when needed; CreateDirectory
        /// does nothing if it already exists. For example, "endpoints.json" becomes
        /// InternalFolder/Rensaren/endpoints.json. An IPathService must be registered.
        /// </summary>
        public static string GetPath(string file)
        {
            string path = Path.Combine(DependencyService.Get<IPathService>().InternalFolder, "Rensaren");
            Directory.CreateDirectory(path);
            return Path.Combine(path, file);
        }

        /// <summary>
        /// Returns false when no platform image service is registered; otherwise returns the
        /// service's own result.
        /// </summary>
        public static bool ResizeImage(string file)
        {
            var img = DependencyService.Get<IImageService>();
            if (img == null)
                return false;

            return img.ResizeImage(file);
        }

        /// <summary>
        /// For Android and iOS, the result matches the upper-case platform string set in the
        /// constructor; any other platform gives "UNKNOWN".
        /// </summary>
        public static string GetPlatform()
        {
            if (Device.RuntimePlatform == Device.Android)
                return "ANDROID";
            else if (Device.RuntimePlatform == Device.iOS)
                return "IOS";

            return "UNKNOWN";
        }

        public static string GetPlatformAbbrev()
        {
            string platform = GetPlatform();
            // Takes the first three letters: "ANDROID" gives "AND", "IOS" gives "IOS" and
            // "UNKNOWN" gives "UNK".
            return platform.Substring(0, 3);
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
        }

        /// <summary>
        /// Pushes the page onto the current navigation stack from the main thread and returns
        /// before the push happens. Push failures are tracked, not thrown.
        /// </summary>
        public static void SwitchPage(Page p)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await Application.Current.MainPage.Navigation.PushAsync(p);
                }
                catch (Exception ex)
                {
                    TrackError(ex);
                }
            });
        }

        /// <summary>
        /// Awaitable version of SwitchPage; exceptions from the push reach the caller instead of
        /// TrackError.
        /// </summary>
        public static async Task SwitchPageAsync(Page p)
        {
            await Device.InvokeOnMainThreadAsync(async () =>
            {
                await Application.Current.MainPage.Navigation.PushAsync(p);
            });
        }

        /// <summary>
        /// Pushes the page modally on the main thread and returns before it is shown.
        /// </summary>
        public static void SwitchPageModal(Page p)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.Navigation.PushModalAsync(p);
            });
        }

        /// <summary>
        /// Pops the top modal page only when one exists. With no app, no main page or an empty
        /// modal stack, it does nothing.
        /// </summary>
        public static async void PopModal()
        {
            if (Application.Current != null &&
                Application.Current.MainPage != null &&
                Application.Current.MainPage.Navigation != null && 
                Application.Current.MainPage.Navigation.ModalStack != null &&
                Application.Current.MainPage.Navigation.ModalStack.Count > 0)
            {
                await Application.Current.MainPage.Navigation.PopModalAsync();
            }
        }

        /// <summary>
        /// Makes a new T the only page. T is inserted before the current root, then PopToRootAsync
        /// removes every other page, so Back cannot return to them. For example, [Permissions, X]
        /// becomes [T, Permissions, X] and then [T]. With no navigation stack, MainPage is replaced
        /// by a new NavigationPage(T).
        /// </summary>
        public static void SetPage<T>() where T : Page
        {
            try
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        // T needs a public parameterless constructor; otherwise the exception is
                        // caught and tracked by the inner handler.
                        T t = Activator.CreateInstance<T>();

                        if (Application.Current != null &&
                          Application.Current.MainPage != null &&
                          Application.Current.MainPage.Navigation != null && 
                          Application.Current.MainPage.Navigation.NavigationStack != null &&
                          Application.Current.MainPage.Navigation.NavigationStack.Count > 0)
                        {
                            var page = Application.Current.MainPage.Navigation.NavigationStack[0];
                            Application.Current.MainPage.Navigation.InsertPageBefore(t, page);
                            await Application.Current.MainPage.Navigation.PopToRootAsync();
                        }
                        else
                        {
                            if (Application.Current != null)
                            {
                                Application.Current.MainPage = new NavigationPage(t);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        TrackError(ex,
                            new Dictionary<string, string>
                            {
                        { "Location", "App::SetPage" },
                        { "Error", ex.Message }
                            });
                    }
                });
            }
            catch (Exception ex)
            {
                // This outer catch covers only the scheduling call; errors inside the lambda are
                // handled by the inner catch.
                TrackError(ex,
                    new Dictionary<string, string>
                    {
                        { "Location", "App::SetPage" },
                        { "Error", ex.Message }
                    });
            }
        }

        /// <summary>
        /// Same root replacement as SetPage&lt;T&gt;, but it uses the page instance it is given.
        /// </summary>
        public static void SetPage(Page p)
        {
            try
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        if (Application.Current != null &&
                          Application.Current.MainPage != null &&
                          Application.Current.MainPage.Navigation != null && 
                          Application.Current.MainPage.Navigation.NavigationStack != null &&
                          Application.Current.MainPage.Navigation.NavigationStack.Count > 0)
                        {
                            var page = Application.Current.MainPage.Navigation.NavigationStack[0];
                            Application.Current.MainPage.Navigation.InsertPageBefore(p, page);
                            await Application.Current.MainPage.Navigation.PopToRootAsync();
                        }
                        else
                        {
                            if (Application.Current != null)
                            {
                                Application.Current.MainPage = new NavigationPage(p);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        TrackError(ex,
                            new Dictionary<string, string>
                            {
                        { "Location", "App::SetPage" },
                        { "Error", ex.Message }
                            });
                    }
                });
            }
            catch (Exception ex)
            {
                TrackError(ex,
                    new Dictionary<string, string>
                    {
                        { "Location", "App::SetPage" },
                        { "Error", ex.Message }
                    });
            }
        }

        /// <summary>
        /// For each stored ticket index whose origin database exists but lacks the ticket, resets
        /// Downloaded to false and saves the index. Indices with a null entry or no database are
        /// skipped. Any exception stops the scan and is logged through Polaris.
        /// </summary>
        public static async Task DownloadMissingTickets()
        {
            try
            {
                var indices = await TicketManager.TicketIndices.GetAll();
                foreach (var index in indices)
                {
                    if (index != null)
                    {
                        var database = await TicketManager.GetDatabase(index.Origin);
                        if (database != null)
                        {
                            var ticket = await database.GetTicket(index.Index);
                            if (ticket == null)
                            {
                                Console.WriteLine(String.Format("Fixing {0}:{1}", index.Origin, index.Index));
                                index.Downloaded = false;
                                await TicketManager.TicketIndices.Update(index);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Polaris.Polaris.Log(ex, "DownloadMissingTickets threw error:" + ex.Message);
            }

            return;
        }

        /// <summary>
        /// The order of steps is fixed: routes and originators are fetched, indices of missing
        /// tickets are reset, new indices are downloaded, then TicketManager.DownloadTickets is
        /// called repeatedly. The model reloads only when new indices arrived or forceRefresh is
        /// set, and clearAll is passed through.
        /// </summary>
        public static async Task DownloadTickets(TicketListViewModel model, bool forceRefresh = false, bool clearAll = false)
        {
            try
            {
                var db = new DatabaseController();
                // The route fetch result is not inspected here; only DownloadRoutes copies routes
                // into TicketManager.Routes.
                await db.FetchRoutes(GetPath(Polaris.Paths.RoutesFile));

                await TicketManager.LoadOriginators(GetPath(Polaris.Paths.OriginatorFile));

                // fix for incorrectly downloading tickets
                await DownloadMissingTickets();

                int newtix = await TicketManager.DownloadTicketIndices();

                int count = 0;
                // The loop stops at the first pass that reports zero or fewer tickets. For
                // example, passes returning 20, 5 and 0 make three calls.
                do
                {
                    count = await TicketManager.DownloadTickets();
                } while (count > 0);

                // For example, newtix 0 with forceRefresh false skips the reload, and a null model
                // skips it as well.
                if (newtix > 0 || forceRefresh)
                {
                    if (model != null)
                    {
                        await model.Reload(clearAll);
                    }
                }
            }
            catch (Exception ex)
            {
                TrackError(ex,
                new Dictionary<string, string>
                {
                    { "Location", "App::DownloadTickets" },
                    { "Error", ex.Message }
                });
            }
        }

        /// <summary>
        /// Replaces TicketManager.Routes with the fetched CurrentRoutes only when the fetch status
        /// is OK and the response is non-null. On any other status the existing routes stay. The
        /// list is cleared before it is refilled.
        /// </summary>
        public static async Task DownloadRoutes()
        {
            try
            {
                var db = new DatabaseController();
                var result = await db.FetchRoutes(GetPath(Polaris.Paths.RoutesFile));

                if (result.Status == GeneralStatus.OK)
                {
                    // The cast throws if Response is another type, and the catch below then
                    // reports the error.
                    RouteResponse update = (RouteResponse)result.Response;
                    if (update != null)
                    {
                        TicketManager.Routes.Clear();
                        foreach (var route in update.CurrentRoutes)
                        {
                            TicketManager.Routes.Add(route);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TrackError(ex,
                    new Dictionary<string, string>
                    {
                        { "Location", "App::DownloadRoutes" },
                        { "Error", ex.Message }
                    });
            }
        }
    }
}
