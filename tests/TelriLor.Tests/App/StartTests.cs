/*
 * Launches a phone on a new temporary data folder against a new server and checks it shows the
 * permissions page first, then, once each system prompt is allowed, the login page with both
 * entries and no crash.
 */
using System;
using System.IO;
using Handset;
using Server;
using Xunit;

namespace TelriLor.Tests
{
    [Collection("App")]
    public class StartTests
    {
        [Fact]
        public void TheAppAsksForItsPermissionsThenShowsTheLoginPage()
        {
            using var server = ServerHost.Start();
            string data = Path.Combine(Path.GetTempPath(), "telrilor-phone-" + Guid.NewGuid().ToString("N"));
            using var phone = Phone.Launch(data, server.Url);

            string screen = phone.WaitFor(s => s.Contains("\nPERMISSION "));
            Assert.Contains("=== PermissionsPage", screen);
            Assert.Contains("[ Request Permissions ]", screen);

            // The number of prompts is not fixed here: allow is answered until the login page
            // shows.
            while (!screen.Contains("=== LoginPage"))
            {
                phone.Do("allow");
                screen = phone.WaitFor(s => s.Contains("\nPERMISSION ") || s.Contains("=== LoginPage"));
            }

            screen = phone.WaitFor(s => s.Contains("[ LOGIN ]"));
            Assert.Contains("Entry Username:", screen);
            Assert.Contains("Entry Password:", screen);
            Assert.Null(phone.Crash);
        }
    }
}
