using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xunit;

namespace TelriLor.Tests
{
    /// <summary>First launch, permissions, log in, choose routes, setup download, connection error, clear data and crash
    /// recovery (jobs 1-4, 17, 24-25).</summary>
    [Collection("App")]
    public class LoginTests
    {
        /// <summary>
        /// Time limit for waits that span the ticket download, which is much slower than a single
        /// tap.
        /// </summary>
        static readonly TimeSpan Setup = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Names, without paths, of the files in the app's files/Rensaren data folder.
        /// Directory.GetFiles throws if that folder does not exist yet, so call this only after the
        /// setup has written it.
        /// </summary>
        static string[] Files(AppSession app) =>
            Directory.GetFiles(Path.Combine(app.Data, "files", "Rensaren")).Select(Path.GetFileName).ToArray();

        [Fact]
        public void OneDeniedPermissionKeepsThePermissionsPageAndRequestPermissionsAsksAgain()
        {
            using var app = new AppSession();
            app.Phone.WaitFor(s => s.Contains("to use Storage"));
            app.Phone.Do("allow");
            app.Phone.WaitFor(s => s.Contains("to use Camera"));
            app.Phone.Do("deny");
            app.Phone.WaitFor(s => s.Contains("to use Location"));
            string screen = app.Phone.Do("allow");
            // After the last answer no permission request is pending, yet the app stays on its
            // permissions page because one was denied.
            Assert.DoesNotContain("\nPERMISSION ", screen);
            Assert.Contains("=== PermissionsPage", screen);

            app.Phone.Do("tap Request Permissions");
            app.Phone.WaitFor(s => s.Contains("to use Camera"));
            app.Phone.Do("allow");
            Assert.Contains("=== LoginPage", app.Phone.WaitFor(s => s.Contains("[ LOGIN ]")));
        }

        [Fact]
        public void AUserWhoChoosesRoutesStoresThemOnTheServerAndGetsTheirTickets()
        {
            using var app = new AppSession();
            app.AllowPermissions();
            string screen = app.LogIn("bob", "bob123");
            Assert.Contains("=== RoutesPage", screen);
            // The first route picker starts on R1 and the second is empty. The second is left
            // empty, so the server should store only R1 and R3.
            Assert.Contains("Picker: R1  < | R1 | R2 | R3>", screen);
            Assert.Contains("Picker: -  < | R1 | R2 | R3>", screen);

            app.Phone.Do("choose 3 R3");
            app.Phone.Do("tap CONTINUE");
            screen = app.Phone.WaitFor(s => s.Contains("=== TicketListPage"), Setup);
            // The server writes State on its own threads, so every read in these tests locks it.
            lock (app.Server.State)
                Assert.Equal(new[] { "R1", "R3" }, app.Server.State.Users.Single(u => u.Username == "bob").Routes);
            Assert.Contains("2601010007", screen);   // R3
            Assert.Contains("2601010001", screen);   // R1
            Assert.DoesNotContain("2601010004", screen); // R2
        }

        [Fact]
        public void AnAssignedUserGoesStraightToTheSetupAndTheNextLaunchLogsInByItselfAlsoWithTheServerDown()
        {
            using var app = new AppSession();
            app.AllowPermissions();
            string screen = app.LogIn("alice", "alice123");
            Assert.DoesNotContain("=== RoutesPage", screen);
            app.Phone.WaitFor(s => s.Contains("=== TicketListPage"), Setup);
            // The push token the app saved in its data folder must appear among the server's push
            // registrations.
            string token = File.ReadAllText(Path.Combine(app.Data, "firebase-token.txt"));
            lock (app.Server.State)
                Assert.Contains(app.Server.State.PushRegistrations, r => r.GetValueOrDefault("PushToken") == token);

            // the routes are the supervisor's to change: CONTINUE only opens the list
            screen = app.Menu("Routes");
            Assert.Contains("You must contact a supervisor to change routes.", screen);
            Assert.Contains("Picker: R1  < | R1 | R2 | R3> (disabled)", screen);
            Assert.Contains("Picker: R2  < | R1 | R2 | R3> (disabled)", screen);
            app.Phone.Do("tap CONTINUE");
            app.Phone.WaitFor(s => s.Contains("=== TicketListPage"));

            // Counts the server's logins before relaunching, so the automatic login on the next
            // launch shows up as exactly one more.
            int logins;
            lock (app.Server.State) logins = app.Server.State.Logins.Count;
            app.Relaunch();
            screen = app.Phone.WaitFor(s => s.Contains("=== TicketListPage") && s.Contains("2601010001"), Setup);
            lock (app.Server.State) Assert.Equal(logins + 1, app.Server.State.Logins.Count);

            // With the server stopped, the relaunch must still reach the list with a downloaded
            // ticket, from the phone's local data, and without a crash.
            app.Server.Stop();
            app.Relaunch();
            screen = app.Phone.WaitFor(s => s.Contains("=== TicketListPage") && s.Contains("2601010001"), Setup);
            Assert.Null(app.Phone.Crash);
        }

        [Fact]
        public void AWrongPasswordOrAStoppedServerShowsWhyAndLoginWorksAgain()
        {
            using var app = new AppSession();
            app.AllowPermissions();
            string screen = app.LogIn("bob", "nope");
            Assert.Contains("Invalid username/password", screen);

            // A stopped server must give a connection message, not the wrong-password message, so
            // the user can tell the two cases apart.
            app.Server.Stop();
            screen = app.LogIn("bob", "bob123");
            Assert.Contains("Could not login", screen);
            Assert.DoesNotContain("Invalid username/password", screen);

            // The username and password stay typed in, so one tap on LOGIN after the restart is
            // enough to get through.
            app.Server.Restart();
            screen = app.Phone.Do("tap LOGIN");
            Assert.Contains("=== RoutesPage", screen);
        }

        [Fact]
        public void ClearDataDeletesTheCachedFilesButKeepsQueuedResponsesAndAttachments()
        {
            using var app = new AppSession();
            app.ToTicketList("alice", "alice123");
            // The setup leaves locators.json in the folder, so there is a cached file for Clear
            // Data to remove.
            Assert.Contains("locators.json", Files(app));
            app.Menu("Logout");
            string screen = app.Phone.WaitFor(s => s.Contains("[ Clear Data ]"));

            screen = app.Phone.Do("tap Clear Data");
            Assert.Contains("ALERT Data Cleared", screen);
            // The alert is dismissed before the folder is listed, so the clearing has finished
            // when Files runs.
            app.Phone.Do("answer OK");
            string[] left = Files(app);
            Assert.Contains("response_locate.db", left);
            Assert.Contains("attachments.db", left);
            // Besides the two named databases, every file that remains must start with response_
            // or attachments.
            Assert.All(left, f => Assert.True(f.StartsWith("response_") || f.StartsWith("attachments"), f));
        }

        [Fact]
        public void TheSetupShowsItsProgressThenTheListAndBackReturnsToTheLoginPage()
        {
            using var app = new AppSession();
            app.AllowPermissions();
            app.LogIn("bob", "bob123");
            // a slow network: each request of the app takes a second, so the setup can be watched and left
            using var slow = new OnRequest(app.Server.Url + "api/v1/", n => Thread.Sleep(1000));
            // CONTINUE blocks while the slowed setup runs, so it is tapped from a pool task;
            // tap.Wait() below makes sure it has returned before the next step.
            var tap = Task.Run(() => app.Phone.Do("tap CONTINUE"));
            string screen = app.Phone.WaitFor(s => s.Contains("Downloading tickets..."), Setup);
            Assert.Contains("=== UserSetup", screen);
            // Progress starts at 0 on the setup screen, before the first slowed request has been
            // answered.
            Assert.Contains("    progress 0", screen);
            app.Phone.WaitFor(s => s.Contains("=== TicketListPage") && s.Contains("2601010001"), Setup);
            tap.Wait();

            app.Phone.Do("tap Menu");
            tap = Task.Run(() => app.Phone.Do("tap Routes"));
            app.Phone.WaitFor(s => s.Contains("[ CONTINUE ]"), Setup);
            tap.Wait();
            tap = Task.Run(() => app.Phone.Do("tap CONTINUE"));
            app.Phone.WaitFor(s => s.Contains("=== UserSetup"), Setup);
            // BACK during the second setup leaves it and ends on the login page, with the username
            // still filled in.
            app.Phone.Do("tap BACK");
            screen = app.Phone.WaitFor(s => s.Contains("=== LoginPage") && s.Contains("[ LOGIN ]"), Setup);
            Assert.Contains("Entry Username: bob", screen);
            tap.Wait();
        }

        [Fact]
        public void BackDuringTheTicketDownloadOrAFailingRequestEndsOnTheLoginPage()
        {
            using var app = new AppSession();
            app.AllowPermissions();
            app.LogIn("bob", "bob123");
            // Kept so the test can later show, by reference identity, that no new ticket list page
            // was made after BACK.
            object listBefore = Polaris.TicketManager.CurrentPage;
            using (new OnRequest(app.Server.Url + "api/v1/", n => Thread.Sleep(1000)))
            {
                var tap = Task.Run(() => app.Phone.Do("tap CONTINUE"));
                app.Phone.WaitFor(s => s.Contains("Downloading tickets..."), Setup);
                app.Phone.Do("tap BACK");
                tap.Wait();
            }
            // WaitIdle returns true only if the app settled within the limit, so any work left
            // running after BACK fails the test here.
            Assert.True(app.Phone.WaitIdle(Setup));
            Assert.Contains("=== LoginPage", app.Phone.Screen());
            Assert.Same(listBefore, Polaris.TicketManager.CurrentPage); // no ticket list was made after back

            // the server goes away while back is being handled: the failed request's connection error shows (the app
            // does not freeze waiting for it), and its answer ends the setup on the login page
            var cancelled = typeof(UserSetup).GetField("ct", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            using (new OnRequest(app.Server.Url + "api/v1/database/locators", n =>
            {
                // Holds the locators request until the UserSetup on screen has its token
                // cancelled, which means BACK is being handled, and only then stops the server. If
                // that does not happen within Setup, SpinUntil gives up and the server is stopped
                // anyway.
                SpinWait.SpinUntil(() => Application.Current.MainPage is UserSetup p && ((CancellationToken)cancelled.GetValue(p)).IsCancellationRequested, Setup);
                app.Server.Stop();
            }))
            {
                // The login is typed in already, so LOGIN then CONTINUE starts a new setup, and
                // BACK cancels it while the locators request is still held.
                app.Phone.Do("tap LOGIN");
                app.Phone.Do("tap CONTINUE");
                app.Phone.Do("tap BACK");
                app.Phone.WaitFor(s => s.Contains("=== ConnectionError"), Setup);
            }
            app.Phone.Do("tap RETRY");
            string screen = app.Phone.WaitFor(s => s.Contains("=== LoginPage") && s.Contains("[ LOGIN ]"), Setup);
            Assert.DoesNotContain("ConnectionError", screen);
        }

        [Fact]
        public void TheServerStoppedDuringTheSetupBringsTheConnectionErrorAndRetryFinishes()
        {
            using var app = new AppSession();
            // The action fires only for the first originators request (n == 1). After the restart,
            // the retried requests count on from 2 and pass through untouched.
            using var stop = new OnRequest(app.Server.Url + "api/v1/database/originators", n => { if (n == 1) app.Server.Stop(); });
            app.AllowPermissions();
            app.LogIn("alice", "alice123");
            string screen = app.Phone.WaitFor(s => s.Contains("=== ConnectionError"));
            Assert.Contains("[ RETRY ]", screen);

            // The server is restarted before RETRY, so the retried download can finish and open
            // the list.
            app.Server.Restart();
            app.Phone.Do("tap RETRY");
            screen = app.Phone.WaitFor(s => s.Contains("=== TicketListPage") && s.Contains("2601010001"), Setup);
            Assert.DoesNotContain("ConnectionError", screen);
        }

        [Fact]
        public void ExitOnTheConnectionErrorReturnsToTheLoginPage()
        {
            using var app = new AppSession();
            // The same failure staged on the locators request, this time to check the EXIT button
            // instead of RETRY.
            using var stop = new OnRequest(app.Server.Url + "api/v1/database/locators", n => { if (n == 1) app.Server.Stop(); });
            app.AllowPermissions();
            app.LogIn("alice", "alice123");
            app.Phone.WaitFor(s => s.Contains("=== ConnectionError"));

            app.Phone.Do("tap EXIT");
            string screen = app.Phone.WaitFor(s => s.Contains("=== LoginPage") && s.Contains("[ LOGIN ]"));
            Assert.DoesNotContain("ConnectionError", screen);
        }

        [Fact]
        public void AfterACrashTheNextLaunchKeepsOnlyTheUsernameAndPassword()
        {
            using var app = new AppSession();
            app.ToTicketList("alice", "alice123");
            // Throws on the UI thread with no handler, which is the crash; the wait ends when the
            // phone stops running or shows the has-stopped message.
            Device.BeginInvokeOnMainThread(() => throw new InvalidOperationException("unhandled"));
            app.Phone.WaitFor(s => !app.Phone.Running || s.Contains("has stopped"));

            int logins;
            lock (app.Server.State) logins = app.Server.State.Logins.Count;
            app.Relaunch();
            string screen = app.Phone.WaitFor(s => s.Contains("=== LoginPage") && s.Contains("[ LOGIN ]"));
            Assert.Contains("Entry Username: alice", screen);
            // The saved password is shown masked, so this checks that it was kept without showing
            // its value.
            Assert.Contains("Entry Password: ********", screen);
            // Gives the app time to log in by itself if it were going to. The login count taken
            // before the relaunch must stay the same, since after a crash the app only fills in
            // the fields.
            app.Phone.WaitIdle(TimeSpan.FromSeconds(30));
            Assert.Contains("=== LoginPage", app.Phone.Screen());
            lock (app.Server.State) Assert.Equal(logins, app.Server.State.Logins.Count);
        }

        /// <summary>Runs an action on the app's thread each time the app starts an HTTP request to the given address, before it is
        /// sent (the action gets the request's number): e.g. stops the server, or makes the network slow.</summary>
        sealed class OnRequest : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>, IDisposable
        {
            readonly string url;
            readonly Action<int> action;
            readonly IDisposable all;
            readonly List<IDisposable> subscriptions = new List<IDisposable>();
            /// <summary>
            /// Numbers the matching requests from 1. It uses Interlocked because requests may start
            /// on several threads at once.
            /// </summary>
            int hits;
            /// <summary>
            /// Volatile, so events still arriving on other threads after Dispose see the flag and
            /// are ignored.
            /// </summary>
            volatile bool disposed;

            public OnRequest(string url, Action<int> action)
            {
                this.url = url;
                this.action = action;
                // AllListeners calls OnNext(DiagnosticListener) for each listener that exists now
                // and for each one made later.
                all = DiagnosticListener.AllListeners.Subscribe(this);
            }

            public void OnNext(DiagnosticListener listener)
            {
                // Only HttpClient's handler listener is subscribed. Its subscriptions are kept so
                // that Dispose can end them.
                if (listener.Name == "HttpHandlerDiagnosticListener")
                    lock (subscriptions) subscriptions.Add(listener.Subscribe(this));
            }

            public void OnNext(KeyValuePair<string, object> e)
            {
                // Of the handler's events, only the start of an outgoing request is used. The
                // request is read through a property named Request, by reflection, from the
                // event's payload object.
                if (disposed || e.Key != "System.Net.Http.HttpRequestOut.Start") return;
                var request = e.Value?.GetType().GetProperty("Request")?.GetValue(e.Value) as HttpRequestMessage;
                // Prefix match on the whole URI, so a url ending in api/v1/ covers every API call.
                // The == true comparison treats a missing request or URI as no match.
                if (request?.RequestUri?.ToString().StartsWith(url) == true)
                    action(Interlocked.Increment(ref hits));
            }

            public void OnCompleted() { }
            public void OnError(Exception error) { }

            public void Dispose()
            {
                // The flag is set before unsubscribing, so an event that races with the
                // unsubscribe already does nothing.
                disposed = true;
                all.Dispose();
                lock (subscriptions) subscriptions.ForEach(s => s.Dispose());
            }
        }
    }
}
