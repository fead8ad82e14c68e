/*
 * Exercises the Settings page, Switch Endpoint, Troubleshoot, Logout and push notifications
 * through AppSession, checking what the screen shows, what is stored through QuataNex's Settings
 * and what the server's State recorded. Relaunch with two comma-separated addresses starts the app
 * with two endpoints, so Switch Endpoint can be seen to move from one to the other and back.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using QuataNex;
using Xunit;

namespace TelriLor.Tests
{
    /// <summary>Jobs 17-20: settings and Switch Endpoint, troubleshoot, logout, push notifications.</summary>
    [Collection("App")]
    public class SettingsTests
    {
        static readonly TimeSpan Long = TimeSpan.FromSeconds(60);
        const string Second = "http://127.0.0.1:9/"; // the phone's second address (nothing listens there)

        /// <summary>
        /// Counts list rows by the "] Row: " that follows each row's bracketed number.
        /// </summary>
        static int Rows(string screen) => Regex.Matches(screen, @"\] Row: ").Count;

        [Fact]
        public void SettingsShowAndStoreTheChoicesALaterListPagesByTheNewNumberAndSwitchEndpointMovesOn()
        {
            using var app = new AppSession();
            // Relaunching with two addresses gives the endpoints Switch Endpoint moves through;
            // the login is then done step by step.
            app.Relaunch(app.Server.Url + "," + Second);
            app.AllowPermissions();
            app.LogIn("bob", "bob123");
            // Pickers 3 and 4 get R2 and R3 before CONTINUE leads to the ticket list.
            app.Phone.Do("choose 3 R2");
            app.Phone.Do("choose 4 R3");
            app.Phone.Do("tap CONTINUE");
            // More than 10 rows shows the default page size of 25 is in force before it is
            // changed.
            app.Phone.WaitFor(s => s.Contains("=== TicketListPage") && Rows(s) > 10, Long);

            string screen = app.Menu("Settings");
            Assert.Contains("=== SettingsPage: Settings ===", screen);
            foreach (string shown in new[] { "Picker: 25  <10 | 25 | 50 | 100>", "Picker: DEFAULT  <DEFAULT | GOOGLE | WAZE>",
                "Picker: MULTIPLE  <SINGLE | MULTIPLE>", "Version: 1.0", "Endpoint: " + app.Server.Url })
                Assert.Contains(shown, screen);
            app.Phone.Do("choose 3 10");
            // choose takes either a picker's number or the value it currently shows.
            app.Phone.Do("choose DEFAULT GOOGLE");
            app.Phone.Do("choose MULTIPLE SINGLE");
            // The three choices must already be stored under these keys.
            Assert.Equal(new[] { "10", "GOOGLE", "SINGLE" },
                new[] { "TicketsPerPage", "NavigationApp", "GalleryAttach" }.Select(k => Settings.Get(k).Result));

            app.Menu("Tickets");
            screen = app.Phone.WaitFor(s => s.Contains("=== TicketListPage") && Rows(s) > 0, Long);
            // The wait command returns a settled screen, whose rows must number 1 to 10.
            Assert.InRange(Rows(app.Phone.Do("wait")), 1, 10);

            // stored: a new start of the app lists 10 a page and shows the choices
            app.Relaunch(app.Server.Url + "," + Second);
            screen = app.Phone.WaitFor(s => s.Contains("=== TicketListPage") && Rows(s) > 0, Long);
            Assert.InRange(Rows(app.Phone.Do("wait")), 1, 10);
            screen = app.Menu("Settings");
            Assert.Contains("Picker: 10  <", screen);
            Assert.Contains("Picker: GOOGLE  <", screen);
            Assert.Contains("Picker: SINGLE  <", screen);

            // Each tap moves to the other address, so two taps return to the server's.
            Assert.Contains("Endpoint: " + Second, app.Phone.Do("tap Switch Endpoint"));
            Assert.Contains("Endpoint: " + app.Server.Url, app.Phone.Do("tap Switch Endpoint"));
        }

        [Fact]
        public void TroubleshootDeletesTheAppDataAndSettingsButTheCredentialsAndShowsTheLoginPage()
        {
            using var app = new AppSession();
            app.ToTicketList("alice", "alice123");
            // App.GetPath with an empty name gives the app's data folder, which must hold files
            // after login.
            string folder = App.GetPath("");
            Assert.NotEmpty(Directory.GetFiles(folder));
            app.Menu("Settings");

            string screen = app.Phone.Do("tap Troubleshoot");
            Assert.Contains("=== LoginPage", screen);
            Assert.Contains("Entry Username: alice", screen);
            // Troubleshoot leaves the data folder with no files or folders in it.
            Assert.Empty(Directory.GetFileSystemEntries(folder));
            // Username and Password survive while Database and LoggedIn are cleared to empty
            // strings.
            Assert.Equal(new[] { "alice", "alice123", "", "" },
                new[] { "Username", "Password", "Database", "LoggedIn" }.Select(k => Settings.Get(k).Result));
        }

        [Fact]
        public void LogoutIsRecordedByTheServerEndsTheTokenAndShowsTheLoginPage()
        {
            using var app = new AppSession();
            app.ToTicketList("alice", "alice123");
            string token = ApiController.Token;

            string screen = app.Menu("Logout");
            Assert.Contains("=== LoginPage", screen);
            Assert.Contains("[ LOGIN ]", screen);
            lock (app.Server.State)
            {
                Assert.Equal("alice", app.Server.State.Logouts.Single()["Username"]);
                // The server both records alice's logout and drops the token she had.
                Assert.DoesNotContain(token, app.Server.State.Tokens.Keys);
            }
            using var http = new HttpClient();
            // A direct request with the old token in X-Authorization must now be refused with 401.
            var req = new HttpRequestMessage(HttpMethod.Get, app.Server.Url + "api/v1/database/routes");
            req.Headers.Add("X-Authorization", token);
            Assert.Equal(HttpStatusCode.Unauthorized, http.SendAsync(req).Result.StatusCode);
            // The default true means a false result shows LoggedIn was written as false.
            Assert.False(Settings.GetBool("LoggedIn", true).Result);
        }

        [Fact]
        public void TheFirebaseTokenIsRegisteredAtLoginAndPushMessagesShowOnlyWhileLoggedIn()
        {
            using var app = new AppSession();
            app.AllowPermissions();
            // The push token is set and a message arrives before login; that early message must
            // not show.
            app.Phone.Do("push token fcm-job20");
            app.Phone.Do("push message polaris_title=Early polaris_text=not logged in");
            app.ToTicketList("alice", "alice123");
            lock (app.Server.State)
                Assert.Equal("fcm-job20", app.Server.State.PushRegistrations.Last()["PushToken"]);

            // A data message shows "title: text"; a plain notification shows its body under the
            // Polaris Notification title.
            app.Phone.Do("push message polaris_title=New ticket polaris_text=Ticket 1009 is yours");
            string screen = app.Phone.Do("push notification Routes changed");
            Assert.Contains("NOTIFICATION New ticket: Ticket 1009 is yours", screen);
            Assert.Contains("NOTIFICATION Polaris Notification: Routes changed", screen);

            app.Menu("Logout");
            app.Phone.Do("push message polaris_title=Late polaris_text=logged out");
            // Only the two notifications sent while logged in are kept; those before login and
            // after logout add none.
            Assert.Equal(2, app.Phone.Notifications.Count);
        }
    }
}
