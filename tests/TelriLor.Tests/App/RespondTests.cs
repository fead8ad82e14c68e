/*
 * Checks the ticket page's respond tab end to end: a response per member code chosen on
 * ResponseListPage, the checks before sending, the result page, queueing with the server stopped,
 * the GPS requirement and reroute. The helpers work on the phone's text screen. Num reads the
 * bracketed number the screen gives an element, and tap, type, choose and toggle take that number.
 * Type and toggle use the label's number plus one, the input that follows the label. Recorded and
 * Vm read back what the server stored and the view model behind respView.
 */
using System;
using System.Linq;
using PolarisApi.Responses;
using PolarisApi.Tickets;
using Xamarin.Forms;
using Xunit;

namespace TelriLor.Tests
{
    /// <summary>Jobs on the ticket page's respond tab: respond (with the response list, recent responses and subcode
    /// suggestions), the checks before sending, queueing when the server is down, the location requirement, reroute.</summary>
    [Collection("App")]
    public class RespondTests
    {
        /// <summary>
        /// Used for waits that include a round trip to the server, such as reaching the result
        /// page.
        /// </summary>
        static readonly TimeSpan Long = TimeSpan.FromSeconds(60);

        /// <summary>From the ticket list: opens the ticket with that number and its respond tab.</summary>
        static string OpenRespondTab(AppSession app, string ticket)
        {
            // Opens the ticket on its respond.png tab and returns the first screen with the
            // RESPOND button.
            app.OpenTicket(ticket, "respond.png");
            return app.Phone.WaitFor(s => s.Contains("[ RESPOND ]"));
        }

        /// <summary>The number the screen gives the k-th element showing that text.</summary>
        static string Num(string screen, string text, int k = 0) =>
            screen.Split('\n').Where(l => l.Contains(text)).Select(l => l.Substring(1, l.IndexOf(']') - 1)).ElementAt(k);

        /// <summary>Taps SELECT RESPONSE of the group and, on the response list, the response with that text.</summary>
        static string SelectResponse(AppSession app, int group, string text)
        {
            // group picks the k-th SELECT RESPONSE button, one per member code in screen order.
            app.Phone.Do("tap " + Num(app.Phone.Screen(), "[ SELECT RESPONSE ]", group));
            app.Phone.WaitFor(s => s.Contains("=== ResponseListPage") && s.Contains("Row: " + text));
            // Returns the screen after the tap, which is back on the ticket page for the callers
            // that check it.
            return app.Phone.Do("tap " + text);
        }

        static TicketViewModel Vm(AppSession app)
        {
            // CurrentPage is taken outside OnUi; FindByName and BindingContext are read on the UI
            // thread and cast to TicketViewModel.
            var page = app.Phone.CurrentPage;
            return app.Phone.OnUi(() => (TicketViewModel)page.FindByName<ResponseView>("respView").BindingContext);
        }

        static LocateTicketResponse[] Recorded(AppSession app)
        {
            // Copies what the server stored under the State lock, casting each stored response to
            // LocateTicketResponse.
            lock (app.Server.State) return app.Server.State.Responses.Select(r => (LocateTicketResponse)r.Response).ToArray();
        }

        [Fact]
        public void ResponsesForEveryMemberAreSentAndTheTicketLeavesTheList()
        {
            using var app = new AppSession();
            app.ToTicketList();
            // This ticket has two member codes, ABC01 and ABC02, each with its own SELECT
            // RESPONSE.
            string screen = OpenRespondTab(app, "2601010001");
            Assert.Contains("Response for ABC01", screen);
            Assert.Contains("Response for ABC02", screen);

            SelectResponse(app, 0, "Marked");
            // The second button's number comes from the screen read before the first choice, so
            // this relies on choosing a response not renumbering the buttons.
            app.Phone.Do("tap " + Num(screen, "[ SELECT RESPONSE ]", 1));
            screen = app.Phone.WaitFor(s => s.Contains("=== ResponseListPage") && s.Contains("Row: Ongoing"));
            // Passing the screen as the message shows the whole list if the order check fails.
            Assert.True(screen.IndexOf("Row: Marked") < screen.IndexOf("Row: Clear - no facilities"), screen);
            Assert.DoesNotContain("Located and marked", screen);   // another org's code
            screen = app.Phone.Do("tap Ongoing - excavator contacted");
            // Each member's entry now shows its chosen response after the "You must select a
            // response" label.
            Assert.Contains("Entry You must select a response: Marked", screen);
            Assert.Contains("Entry You must select a response: Ongoing - excavator contacted", screen);
            // Choosing Ongoing - excavator contacted shows the excavator field and sets the view
            // model's Subcode to 5.
            Assert.True(Vm(app).ShowExcavator);
            Assert.Equal("5", Vm(app).Subcode);

            app.Phone.Do("type " + (int.Parse(Num(screen, "] Memo")) + 1) + " front yard");
            app.Phone.Do("type " + (int.Parse(Num(screen, "] Excavator")) + 1) + " DIGCO");
            app.Phone.Do("toggle " + (int.Parse(Num(screen, "] On-Site")) + 1));
            screen = app.Phone.Do("tap RESPOND");
            // Both responses are sent before the result page shows, hence the Long wait.
            screen = app.Phone.WaitFor(s => s.Contains("=== ResponseResultPage"), Long);
            Assert.Contains("Response Successful", screen);
            var sent = Recorded(app);
            // IDs are sorted because arrival order is not fixed; sorted by ID, 001 is ABC01's
            // Marked and 003 ABC02's Ongoing.
            Assert.Equal(new long[] { 1001, 1002 }, sent.Select(r => r.ID).OrderBy(i => i));
            Assert.Equal(new[] { "001", "003" }, sent.OrderBy(r => r.ID).Select(r => r.Response));
            // Memo, excavator, on-site and subcode are entered once and must appear on every
            // member's response.
            Assert.All(sent, r => { Assert.Equal("front yard", r.Memo); Assert.Equal("DIGCO", r.Excavator); Assert.True(r.OnSite); Assert.Equal("5", r.Subcode);
                Assert.Equal("MU 2601010001", r.Ticket); });
            lock (app.Server.State) Assert.All(app.Server.State.Responses, r => Assert.True(r.Success));

            screen = app.Phone.Do("tap Continue");
            // Waiting for an MU row keeps the absence check from passing on a list that has not
            // loaded yet.
            screen = app.Phone.WaitFor(s => s.Contains("=== TicketListPage") && s.Contains("Row: MU"));
            Assert.DoesNotContain("Row: MU 2601010001", screen);

            // The next ticket of the org offers the recent responses first and the subcode used before.
            OpenRespondTab(app, "2601010003");
            app.Phone.Do("tap SELECT RESPONSE");
            screen = app.Phone.WaitFor(s => s.Contains("=== ResponseListPage") && s.Contains("Row: ALL RESPONSES"));
            // Each row's text is cut at "  (#", which ends its title, and trimmed, so headers and
            // responses compare by title alone.
            var rows = screen.Split('\n').Where(l => l.Contains("Row: ")).Select(l => l.Substring(l.IndexOf("Row: ") + 5).Split("  (#")[0].Trim()).ToArray();
            // The RECENT RESPONSES section lists the last used first, Ongoing before Marked, ahead
            // of ALL RESPONSES.
            Assert.Equal(new[] { "RECENT RESPONSES", "Ongoing - excavator contacted", "Marked", "ALL RESPONSES", "Marked" }, rows.Take(5));
            app.Phone.Do("tap Marked");
            // Subcode's label number plus one is the entry itself.
            int subcode = int.Parse(Num(app.Phone.Screen(), "] Subcode")) + 1;
            Assert.Contains("suggestion: 5", app.Phone.Do("tap " + subcode));   // a tap focuses the entry, which shows the suggestions
            // Typing 5 into the entry still shows the suggestion.
            screen = app.Phone.Do("type " + subcode + " 5");
            Assert.Contains("suggestion: 5", screen);
        }

        [Fact]
        public void TheRespondTabSetForAnotherTicketShowsAndSendsOnlyThatTicketsMembers()
        {
            using var app = new AppSession();
            app.ToTicketList();
            string screen = OpenRespondTab(app, "2601010001");
            Assert.Contains("Response for ABC02", screen);

            var page = app.Phone.CurrentPage;
            // Loads ticket 1003 from the app's LOCATE database; GetAwaiter().GetResult() blocks on
            // each task.
            var other = Polaris.TicketManager.GetDatabase("LOCATE").GetAwaiter().GetResult().GetTicket(1003).GetAwaiter().GetResult();
            // CurrentTicket and SetContent run on the UI thread; SetContent gives back a task that
            // is waited on outside it.
            var set = app.Phone.OnUi(() =>
            {
                Polaris.TicketManager.CurrentTicket = other;
                return page.FindByName<ResponseView>("respView").SetContent(other);
            });
            // Wait returns false after Long, failing the test if the tab never finishes loading.
            Assert.True(set.Wait(Long));
            screen = app.Phone.Screen();
            Assert.Contains("Response for XYZ01", screen);
            Assert.DoesNotContain("Response for ABC0", screen);

            SelectResponse(app, 0, "Located and marked");
            app.Phone.Do("tap RESPOND");
            Assert.Contains("Response Successful", app.Phone.WaitFor(s => s.Contains("=== ResponseResultPage"), Long));
            // Single shows only one response was sent, for 1003 and not for the ticket the page
            // was opened on.
            var sent = Recorded(app).Single();
            Assert.Equal(1003, sent.ID);
            Assert.Equal("010", sent.Response);
        }

        [Fact]
        public void NothingIsSentWithoutAResponseAPictureOrAnExcavator()
        {
            using var app = new AppSession();
            app.ToTicketList();
            OpenRespondTab(app, "2601010002");
            // RESPOND with no response chosen gives the first check.
            string screen = app.Phone.Do("tap RESPOND");
            screen = app.Phone.WaitFor(s => s.Contains("All member codes need a response"));

            SelectResponse(app, 0, "No conflict");
            // With a response chosen, the picture check comes next.
            screen = app.Phone.Do("tap RESPOND");
            screen = app.Phone.WaitFor(s => s.Contains("You must attach a picture"));

            // A photo is taken on the camera tab before going back to respond; the last check left
            // is the blank excavator.
            app.Phone.Do("tap camera.png");
            app.Phone.Do("tap Take Photo");
            app.Phone.WaitFor(s => s.Contains("1 picture attached"));
            app.Phone.Do("tap respond.png");
            screen = app.Phone.Do("tap RESPOND");
            screen = app.Phone.WaitFor(s => s.Contains("Excavator cannot be blank"));
            // The page stays on TicketPage and the server has recorded nothing.
            Assert.Contains("=== TicketPage", screen);
            Assert.Empty(Recorded(app));
        }

        [Fact]
        public void WithTheServerDownTheResponseIsQueuedAndTheTicketLeavesTheList()
        {
            using var app = new AppSession();
            app.ToTicketList();
            OpenRespondTab(app, "2601010003");
            SelectResponse(app, 0, "Marked");
            // The server stops after the response is chosen, so only the send itself fails.
            app.Server.Stop();
            app.Phone.Do("tap RESPOND");
            string screen = app.Phone.WaitFor(s => s.Contains("=== ResponseResultPage"), Long);
            Assert.Contains("Failed to send response. Queued it for later.", screen);
            var queued = Polaris.TicketManager.GetQueuedResponses("LOCATE").GetAwaiter().GetResult();
            // The queued entry is 1004, the ID behind ticket 2601010003.
            Assert.Equal(new long[] { 1004 }, queued.Select(r => r.ID));
            screen = app.Phone.Do("tap Continue");
            screen = app.Phone.WaitFor(s => s.Contains("=== TicketListPage") && s.Contains("Row: MU"));
            Assert.DoesNotContain("Row: MU 2601010003", screen);
        }

        [Fact]
        public void WhenTheServerRequiresLocationRespondWaitsForTheGps()
        {
            // The app loads its settings once a process: start and end as a fresh process would.
            Polaris.TicketManager.Settings = null;
            // finally clears Settings again, so a later test loads them afresh instead of keeping
            // the Y set here.
            try
            {
                using var app = new AppSession();
                // Set before login, so the settings the app loads include it.
                lock (app.Server.State) app.Server.State.Settings.Values[app.Server.State.Settings.Keys.IndexOf("ANDROID_REQUIRE_LOCATION")] = "Y";
                app.ToTicketList();
                app.Phone.Do("gps off");
                OpenRespondTab(app, "2601010003");
                SelectResponse(app, 0, "Marked");
                app.Phone.Do("tap RESPOND");
                app.Phone.WaitFor(s => s.Contains("=== EnableLocation"));
                // RETRY with GPS still off stays on the EnableLocation page.
                Assert.Contains("=== EnableLocation", app.Phone.Do("tap RETRY"));
                app.Phone.Do("gps 29.7608 -95.3640");
                app.Phone.Do("tap RETRY");
                // Getting a position returns to the ticket page without sending anything; RESPOND
                // has to be tapped again.
                app.Phone.WaitFor(s => s.Contains("=== TicketPage"));
                Assert.Empty(Recorded(app));
                app.Phone.Do("tap RESPOND");
                Assert.Contains("Response Successful", app.Phone.WaitFor(s => s.Contains("=== ResponseResultPage"), Long));
                var sent = Recorded(app).Single();
                Assert.Equal(1004, sent.ID);
                // The stored latitude is compared to 3 decimal places.
                Assert.Equal(29.7608, sent.Latitude, 3);
            }
            finally { Polaris.TicketManager.Settings = null; }
        }

        [Fact]
        public void AUserWhoMayRouteReroutesTheTicketAndItsSiblings()
        {
            using var app = new AppSession();
            app.ToTicketList();
            OpenRespondTab(app, "2601010008");
            app.Phone.Do("tap REROUTE");   // no route chosen yet: nothing is sent and the tab stays usable
            // The 10-second wait requires the tab to show REROUTE again with no sending message
            // left.
            app.Phone.WaitFor(s => s.Contains("[ REROUTE ]") && !s.Contains("Sending response, one moment..."), TimeSpan.FromSeconds(10));
            // The picker's number is read from the current screen and R3 is chosen in it.
            string screen = app.Phone.Do("choose " + Num(app.Phone.Screen(), "Picker:") + " R3");
            Assert.Contains("Picker: R3", screen);
            app.Phone.Do("tap REROUTE");
            screen = app.Phone.WaitFor(s => s.Contains("=== ResponseResultPage"), Long);
            Assert.Contains("Reroute Successful", screen);
            lock (app.Server.State)
                Assert.All(app.Server.State.Tickets.Where(t => t.Data.ID == 1009 || t.Data.ID == 1010), t => Assert.Equal("R3", t.Route));
            // The app's local copies of the siblings must carry R3 as well, not only the server's.
            var local = Polaris.TicketManager.GetTicketSiblings(Polaris.TicketManager.CurrentTicket).GetAwaiter().GetResult();
            Assert.Equal(new long[] { 1009, 1010 }, local.Select(t => t.ID).OrderBy(i => i));
            Assert.All(local, t => Assert.Equal("R3", ((LocateTicket)t).Route));
        }

        [Fact]
        public void AUserWhoMayNotRouteSeesNoReroutePanel()
        {
            using var app = new AppSession();
            // Route rights are removed on the server before alice logs in, so the tab is built
            // without them.
            lock (app.Server.State) app.Server.State.Users.Single(u => u.Username == "alice").RouteRights = false;
            app.ToTicketList("alice", "alice123");
            string screen = OpenRespondTab(app, "2601010004");
            Assert.Contains("Response for ABC01", screen);
            Assert.DoesNotContain("REROUTE", screen);
        }
    }
}
