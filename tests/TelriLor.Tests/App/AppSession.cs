using System;
using System.IO;
using System.Reflection;
using Polaris;
using Handset;
using Server;

namespace TelriLor.Tests
{
    /// <summary>The stand-in server started in-process and the app launched on the stand-in phone against it, with a
    /// fresh data folder. Tests that use it belong to the "App" collection (the app keeps static state).</summary>
    public sealed class AppSession : IDisposable
    {
        public ServerHost Server { get; }
        public Phone Phone { get; private set; }
        public string Data { get; } = Path.Combine(Path.GetTempPath(), "telrilor-phone-" + Guid.NewGuid().ToString("N"));

        public AppSession(ServerHost server = null)
        {
            // A server passed in (one whose settings a test changed first) is used as is, and the
            // session still disposes it in Dispose.
            Server = server ?? ServerHost.Start();
            Xamarin.Essentials.Host.PhoneState.ClearPosition(); // a new phone: location off
            FreshProcess();
            // The launch comes after FreshProcess, so the new app sees none of the statics the
            // previous run left behind.
            Phone = Phone.Launch(Data, Server.Url);
        }

        /// <summary>Quits the app and launches it again on the same phone (its data folder stays).</summary>
        public Phone Relaunch(string servers = null)
        {
            Quit();
            FreshProcess();
            // Phone is reassigned so that later calls and Dispose act on this launch. A servers
            // value replaces the address the app is given; the data folder stays the same.
            return Phone = Phone.Launch(Data, servers ?? Server.Url);
        }

        // On a phone each launch is a new process: what an earlier run in this test process left in the app's
        // statics (its settings cache, the list filter, the last location, the dead App's upload handler) must not be
        // seen by the next one.
        static void FreshProcess()
        {
            // lastLocation and the upload handler are private statics, so they are cleared through
            // reflection. If either field is renamed, GetField returns null and this line throws.
            typeof(LocationManager).GetField("lastLocation", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            TicketManager.CurrentFilter = null;
            TicketManager.Settings = null;
            typeof(TicketManager).GetField(nameof(TicketManager.UploadAttachment), BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        }

        /// <summary>Answers every permission request with allow until the login page shows.</summary>
        public string AllowPermissions()
        {
            // A permission prompt or the login page may come first. The loop allows each prompt
            // until the login page shows, so it works with any number of requests, including none.
            string screen = Phone.WaitFor(s => s.Contains("\nPERMISSION ") || s.Contains("=== LoginPage"));
            while (!screen.Contains("=== LoginPage"))
            {
                Phone.Do("allow");
                screen = Phone.WaitFor(s => s.Contains("\nPERMISSION ") || s.Contains("=== LoginPage"));
            }
            // The login page header can show before its button, so this waits for LOGIN so the
            // caller can tap it at once.
            return Phone.WaitFor(s => s.Contains("[ LOGIN ]"));
        }

        /// <summary>Types the user's name and password on the login page and taps LOGIN.</summary>
        public string LogIn(string user, string password)
        {
            Phone.Do("type Username " + user);
            Phone.Do("type Password " + password);
            return Phone.Do("tap LOGIN");
        }

        /// <summary>From launch to the open-tickets list: permissions, login, routes (kept as they are), setup download.</summary>
        public string ToTicketList(string user = "bob", string password = "bob123")
        {
            AllowPermissions();
            string screen = LogIn(user, password);
            // A user whose routes are assigned skips this page. Otherwise CONTINUE keeps the
            // routes as preselected.
            if (screen.Contains("=== RoutesPage"))
                screen = Phone.Do("tap CONTINUE");
            // The setup downloads the tickets, so this uses the longer 60-second wait.
            return Phone.WaitFor(s => s.Contains("=== TicketListPage"), TimeSpan.FromSeconds(60));
        }

        // Android ends the app's process; here its threads live on in the test process, so the app is let finish what
        // it is doing first (the next launch's start closes the databases it may still be using).
        void Quit()
        {
            // The result of the bounded wait is ignored, so the quit goes ahead after 10 seconds
            // even if the app is still busy.
            Phone.WaitIdle(TimeSpan.FromSeconds(10));
            Phone.Quit();
        }

        /// <summary>Opens the side menu and taps one of its buttons; returns the screen after it.</summary>
        public string Menu(string button)
        {
            Phone.Do("tap Menu");
            return Phone.Do("tap " + button);
        }

        /// <summary>From a ticket list: opens the ticket with that number and, when given, one of its tabs (e.g. "camera.png").</summary>
        public string OpenTicket(string ticket, string tab = null)
        {
            Phone.Do("tap MU " + ticket);
            // The tab name shows in angle brackets only once the page has built its tabs. Waiting
            // for it avoids tapping a tab that is not there yet.
            string screen = Phone.WaitFor(s => s.Contains("=== TicketPage: MU " + ticket + " ===") && (tab == null || s.Contains("<" + tab + ">")));
            return tab == null ? screen : Phone.Do("tap " + tab);
        }

        public void Dispose()
        {
            if (Phone != null) Quit();
            // The server is disposed even when the caller supplied it.
            Server.Dispose();
        }
    }
}
