using System;
using System.IO;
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
            Server = server ?? ServerHost.Start();
            Phone = Phone.Launch(Data, Server.Url);
        }

        /// <summary>Quits the app and launches it again on the same phone (its data folder stays).</summary>
        public Phone Relaunch(string servers = null)
        {
            Phone.Quit();
            return Phone = Phone.Launch(Data, servers ?? Server.Url);
        }

        /// <summary>Answers every permission request with allow until the login page shows.</summary>
        public string AllowPermissions()
        {
            string screen = Phone.WaitFor(s => s.Contains("\nPERMISSION ") || s.Contains("=== LoginPage"));
            while (!screen.Contains("=== LoginPage"))
            {
                Phone.Do("allow");
                screen = Phone.WaitFor(s => s.Contains("\nPERMISSION ") || s.Contains("=== LoginPage"));
            }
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
            if (screen.Contains("=== RoutesPage"))
                screen = Phone.Do("tap CONTINUE");
            return Phone.WaitFor(s => s.Contains("=== TicketListPage"), TimeSpan.FromSeconds(60));
        }

        public void Dispose()
        {
            Phone?.Quit();
            Server.Dispose();
        }
    }
}
