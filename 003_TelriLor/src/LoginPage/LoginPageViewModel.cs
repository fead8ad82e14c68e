/*
 * Drives the login screen: it exposes bindable credentials, error text and busy state, plus
 * commands for logging in, clearing cached data and opening settings. The constructor reads saved
 * settings and, when a previous session is recorded, starts a login on the main thread without
 * user input. Login authenticates through LoginController, loads routes through
 * DatabaseController, copies the session details into the shared TicketManager and Settings, and
 * then replaces the app page. ClearData resets Settings to only the saved username and password
 * and deletes local files. It runs before the automatic login whenever the app version has
 * changed.
 */
using PolarisApi;
using QuataNex;
using Polaris;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Telerik.XamarinForms.Common;
using Xamarin.Essentials;
using Xamarin.Forms;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;


namespace TelriLor.LoginPage
{
    public class LoginPageViewModel : NotifyPropertyChangedBase
    {
        private string username;
        private string email;
        private string password;
        private bool isloggingin;
        private bool loggedin;
        private bool showErr;
        private string errmsg = "";


        /// <summary>
        /// The settings reads are waited on synchronously, so the fields already hold the stored
        /// values when the constructor continues. A recorded LoggedIn flag with no saved Database
        /// is treated as logged out.
        /// </summary>
        public LoginPageViewModel()
        {
            ClearDataCommand = new Command(OnClearData);
            ShowSettingsCommand = new Command(OnShowSettings);
            LoginCommand = new Command(ExecuteLogin);
            ResetPasswordCommand = new Command(SubmitPasswordReset);

            username = Settings.Get("Username", "").Result;
            password = Settings.Get("Password", "").Result;
            loggedin = Settings.GetBool("LoggedIn", false).Result;

            if (string.IsNullOrWhiteSpace(Settings.Get("Database", "").Result))
            {
                loggedin = false;
            }

            // On the first run after a version change, cached data is cleared without an alert.
            // ClearData drops Database and LoggedIn, so loggedin is reset to false and the
            // follow-up login takes the first-login path, which fetches routes afresh and saves
            // the settings again. Example: the stored Version differs and LoggedIn is true, so
            // clearing starts and Login runs once it completes.
            if (Preferences.Get("Version", "") != AppInfo.VersionString)
            {
                Preferences.Set("Version", AppInfo.VersionString);
                Task clearing = ClearData(false);
                if (loggedin)
                {
                    loggedin = false;
                    // The clearing task is awaited inside the callback, so Login never reads
                    // settings while they are being cleared.
                    Device.BeginInvokeOnMainThread(async () => { await clearing; await Login(); });
                }
            }
            else
            {
                if (loggedin)
                    Device.BeginInvokeOnMainThread(async () => { await Login(); });
            }
        }

        public string ErrorMessage
        {
            get { return this.errmsg; }
            set
            {
                if (this.errmsg != value)
                {
                    this.errmsg = value;
                    this.OnPropertyChanged("ErrorMessage");
                }
            }
        }

        public bool ShowError
        {
            get { return this.showErr; }
            set
            {
                if (this.showErr != value)
                {
                    this.showErr = value;
                    this.OnPropertyChanged("ShowError");
                }
            }
        }
        public string Username
        {
            get { return this.username; }
            set
            {
                if (this.username == value)
                    return;
                this.username = value;
                this.OnPropertyChanged("Username");
            }
        }
        public string Email
        {
            get { return this.email; }
            set
            {
                if (this.email == value)
                    return;
                this.email = value;
                this.OnPropertyChanged("Email");
            }
        }
        public string Password
        {
            get { return this.password; }
            set
            {
                if (this.password == value)
                    return;
                this.password = value;
                this.OnPropertyChanged("Password");
            }
        }
        public bool IsLoggingIn
        {
            get { return this.isloggingin; }
            set
            {
                if (this.isloggingin == value)
                    return;
                this.isloggingin = value;
                this.OnPropertyChanged("IsLoggingIn");
            }
        }
        /// <summary>
        /// Inverse of IsLoggingIn for button bindings. Setting EnableLogin to false sets
        /// IsLoggingIn to true. Both property names are raised, but IsLoggingIn is raised only when
        /// it actually changes.
        /// </summary>
        public bool EnableLogin
        {
            get { return !this.IsLoggingIn; }
            set
            {
                this.IsLoggingIn = !value;
                this.OnPropertyChanged("EnableLogin");
            }
        }

        public Command ShowSettingsCommand { get; set; }
        public Command ClearDataCommand { get; set; }
        public Command LoginCommand { get; set; }
        public Command ResetPasswordCommand { get; set; }
        public INavigationHandler NavigationHandler { private get; set; }

        private void OnClearData()
        {
            ClearData();
        }

        private void OnShowSettings()
        {
            App.SetPage(new SettingsPage());
        }

        /// <summary>
        /// Only the top-level files of the app directory are affected. The directory is created
        /// first so GetFiles has something to list. Names are compared in lower case, so
        /// Response_1.json and attachments.db are kept while every other file is deleted.
        /// </summary>
        private void DeleteFiles()
        {
            if (!Directory.Exists(App.GetPath("")))
                Directory.CreateDirectory(App.GetPath(""));
            foreach (string file in Directory.GetFiles(App.GetPath("")))
            {
                // Don't delete response files or attachment files
                string name = Path.GetFileName(file);
                if (!name.ToLower().StartsWith("response_") && !name.ToLower().StartsWith("attachments"))
                    File.Delete(file);
            }
        }

        /// <summary>
        /// Saves the username and password, clears every setting and writes those two back, so
        /// LoggedIn, Database and UserID are dropped while the credentials survive. TicketManager
        /// is shut down before any of this.
        /// </summary>
        private async Task ClearData(bool showmsg = true)
        {
            try
            {
                TicketManager.Shutdown();
                string user = await Settings.Get("Username", "");
                string pass = await Settings.Get("Password", "");
                await Settings.Clear();
                await Settings.Set("Username", user);
                await Settings.Set("Password", pass);

                try
                {
                    DeleteFiles();
                }
                catch (UnauthorizedAccessException)
                {
                    // If file access is denied, storage permission is requested and deletion is
                    // retried once. When permission is refused, the method returns with no alert,
                    // even if showmsg is true.
                    if (await App.RequestStoragePermission())
                    {
                        DeleteFiles();
                    }
                    else
                        return;
                }

                if (showmsg)
                {
                    // The alert is not awaited, so the method finishes while the dialog is still
                    // showing.
                    App.Current.MainPage.DisplayAlert("Data Cleared", "Data has been cleared successfully!", "OK");
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including one from the retried DeleteFiles, is tracked with
                // its location and message. The alert appears only when showmsg is true.
                App.TrackError(ex, new Dictionary<string, string> { { "Location", "LoginPageViewModel::ClearData" },
                                                                    { "Error", ex.Message } });
                if (showmsg)
                {
                    App.Current.MainPage.DisplayAlert("Error", "Could not clear data.", "OK");
                }
            }
                
        }

        protected void ShowErrorMessage(string message)
        {
            ErrorMessage = message;
            ShowError = true;
        }

        protected void ClearErrorMessage()
        {
            ShowError = false;
            ErrorMessage = "";
        }

        /// <summary>
        /// A failure while reading device properties is tracked, and the partly filled DeviceData
        /// is still returned, so it does not stop the login.
        /// </summary>
        private PolarisApi.DeviceData GetDeviceInfo()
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
                App.TrackError(ex);
            }
            return data;
        }

        /// <summary>
        /// Reads routes from the local routes file only, without fetching, and casts the result's
        /// Response to RouteResponse.
        /// </summary>
        public async Task<RouteResponse> LoadRoutes()
        {
            DatabaseController db = new DatabaseController();
            GeneralResult result = await db.LoadRoutes(App.GetPath(Paths.RoutesFile));
            return (RouteResponse)result.Response;
        }

        /// <summary>
        /// Runs the full sign-in. EnableLogin is turned off first and turned back on in the
        /// branches that show an error or fall back to stored settings; on success the page is
        /// replaced instead.
        /// </summary>
        private async Task Login()
        {
            ClearErrorMessage();
            EnableLogin = false;

            // The lower-cased name is written back through the property, so the bound field shows
            // it, and the same value is sent and later saved.
            this.Username = username.ToLower();

            // A missing install id is sent as an empty string, both here and to push registration.
            Guid? installid = await AppCenter.GetInstallIdAsync();

            // The endpoints file location is set only when no path is configured yet.
            if (string.IsNullOrWhiteSpace(EndpointManager.Path))
                EndpointManager.Path = App.GetPath("endpoints.json");
            LoginController loginController = new LoginController();
            LoginResult result = await loginController.LoginUser(username, password, App.GetPlatform(), (installid == null ? "" : installid.Value.ToString()), GetDeviceInfo(), AppInfo.VersionString, "LOCATE");
            if (result.Status == LoginStatus.OK)
            {
                LoginResponse lr = result.Response;
                DatabaseController db = new DatabaseController();

                GeneralResult routes;
                // A resumed session may reuse the cached routes file, while a fresh login always
                // fetches routes.
                if (loggedin)
                    routes = await db.LoadOrFetchRoutes(App.GetPath(Paths.RoutesFile));
                else
                    routes = await db.FetchRoutes(App.GetPath(Paths.RoutesFile));

                if (routes != null && routes.Status == GeneralStatus.OK)
                {
                    RouteResponse routeResponse = (RouteResponse)routes.Response;
                    if (routeResponse != null)
                    {
                        // Push registration does not decide the login. A false result raises a
                        // local notification, an exception is only logged, and login continues
                        // either way.
                        try
                        {
                            // Register push notifications
                            string token = Notifications.Token;
                            string name = Notifications.ServiceName;
                            if (!await loginController.RegisterPushToken((installid == null ? "" : installid.Value.ToString()), token, name))
                                Notifications.SendLocal("Polaris Error", "Could not register for push notifications");
                        }
                        catch(Exception ex)
                        {
                            App.LogExceptionToDevice(ex, "Error registering push token");
                        }

                        // In a resumed session the credentials are already stored, so only
                        // Database is written, and only when it is empty. TicketManager is filled
                        // from the response and the user goes to UserSetup(false).
                        if (loggedin)
                        {
                            TicketManager.Username = this.Username;
                            TicketManager.Database = lr.Database;
                            TicketManager.UserID = lr.UserID;
                            TicketManager.SetAccess(lr.UAT);
                            TicketManager.SetRights(lr.CanRespond, lr.CanRoute);
                            TicketManager.Routes.Clear();
                            if (string.IsNullOrWhiteSpace(await Settings.Get("Database", "")))
                                await Settings.Set("Database", lr.Database);
                            if (routeResponse.CurrentRoutes != null)
                            {
                                foreach (string s in routeResponse.CurrentRoutes)
                                {
                                    TicketManager.Routes.Add(s);
                                }
                            }
                            App.SetPage(new UserSetup(false));
                        }
                        else
                        {
                            // On a first login, the credentials, Database and UserID are saved for
                            // the next start. Assigned then decides between UserSetup(true) and
                            // the routes page.
                            await Settings.Set("Username", Username);
                            await Settings.Set("Password", Password);
                            await Settings.Set("Database", lr.Database);
                            await Settings.Set("UserID", lr.UserID);
                            TicketManager.Username = this.Username;
                            TicketManager.Database = lr.Database;
                            TicketManager.UserID = lr.UserID;
                            TicketManager.SetAccess(lr.UAT);
                            TicketManager.SetRights(lr.CanRespond, lr.CanRoute);
                            TicketManager.Routes.Clear();
                            if (routeResponse.CurrentRoutes != null)
                            {
                                foreach (string s in routeResponse.CurrentRoutes)
                                {
                                    TicketManager.Routes.Add(s);
                                }
                            }
                            if (routeResponse.Assigned)
                                App.SetPage(new UserSetup(true));
                            else
                                App.SetPage(new RoutesPage(routeResponse));
                            Analytics.TrackEvent("LOGGED IN AS " + this.Username);
                        }
                    }
                }
                else
                {
                    ShowErrorMessage("Unable to fetch routes");
                    EnableLogin = true;
                }
            }
            else if (result.Status == LoginStatus.InvalidCredentials)
            {
                ShowErrorMessage("Invalid username/password");
                EnableLogin = true;
            }
            else
            {
                // For a resumed session, any status other than OK or InvalidCredentials falls back
                // to the stored settings and continues to UserSetup(false). Example: a stored
                // UserID of "42" sets UserID to 42, while an empty or non-numeric value leaves
                // TicketManager.UserID as it was.
                if (loggedin)
                {
                    TicketManager.Username = await Settings.Get("Username", "");
                    TicketManager.Database = await Settings.Get("Database", "");
                    int UserId = 0;
                    if (int.TryParse(await Settings.Get("UserID", ""), out UserId))
                        TicketManager.UserID = UserId;
                    EnableLogin = true;
                    App.SetPage(new UserSetup(false));
                }
                else
                {
                    ShowErrorMessage("Could not login");
                    EnableLogin = true;
                }
            }
        }

        private void ExecuteLogin(object parameter)
        {
            // The command parameter must be a LoginType; a null or another type makes the cast
            // throw. Only LoginType.Normal starts a login, which is posted to the main thread.
            LoginType login = (LoginType)parameter;

            if (login == LoginType.Normal)
                Device.BeginInvokeOnMainThread(async () => { await Login(); });
        }

        private void SubmitPasswordReset()
        {

        }
    }
}
