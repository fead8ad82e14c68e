/*
 * Drives the app end to end through AppSession against a ServerHost to check photos on a ticket's
 * camera tab, the queue page and the timer cycle. Each test does its offline work with the server
 * stopped, then restarts it and asserts what the server's State recorded. State is read and
 * written only under a lock on it, and WaitUntil and Uploads poll it under that lock for up to 30
 * seconds. QueueWhileDown chains OpenCameraTab, a queued photo and QueueResponses, so the queue
 * tests begin from one picture and n responses waiting.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Polaris;
using PolarisApi.Responses;
using Server;
using Xamarin.Essentials.Host;
using Xunit;

namespace TelriLor.Tests
{
    /// <summary>Jobs 12 (photos of a ticket), 16 (the queue page) and 21/22 (the 3-minute background cycle).</summary>
    [Collection("App")]
    public class PhotoQueueTests
    {
        [Fact]
        public void APhotoTakenOfflineIsQueuedThenSentAndGalleryImagesAreAddedPerTheAttachMode()
        {
            using var app = new AppSession();
            app.ToTicketList();
            // CurrentTicket is read after the tab opens, so the ID names the ticket the photo
            // attaches to; the upload is checked against it later.
            OpenCameraTab(app, "2601010002");
            long ticketId = TicketManager.CurrentTicket.ID;

            // Stopping the server before the tap makes the upload fail, so the photo has to be
            // kept locally: the screen must report it both attached and queued, and offer Send
            // Now.
            app.Server.Stop();
            app.Phone.Do("tap Take Photo");
            string screen = app.Phone.WaitFor(s => s.Contains("1 picture attached, 1 queued"));
            Assert.Contains("[ Send Now ]", screen);

            // After Restart, Send Now resends the kept photo; the upload carries the ticket id,
            // the LOCATE origin, the AND platform and bob, the user ToTicketList logs in with when
            // given no credentials.
            app.Server.Restart();
            app.Phone.Do("tap Send Now");
            app.Phone.WaitFor(s => s.Contains("Row: Success"));
            // Uploads waits for at least one upload and Single then demands exactly one, so a
            // photo sent twice fails here.
            var up = Uploads(app.Server, 1).Single();
            Assert.Equal(ticketId, up.TicketID);
            Assert.Equal("LOCATE", up.Origin);
            Assert.Equal("AND", up.Platform);
            Assert.Equal("bob", up.Username);

            // MULTIPLE (the default): every gallery image is attached
            app.Phone.Do("gallery add");
            // Two images go into the phone's gallery; in MULTIPLE mode one From Gallery tap
            // attaches both, so the count goes from 1 to 3 and the server must hold 3 uploads.
            app.Phone.Do("gallery add");
            app.Phone.Do("tap From Gallery");
            app.Phone.WaitFor(s => s.Contains("3 pictures attached"));
            Uploads(app.Server, 3);

            // SINGLE (Settings): one image, the one picked
            string settings = app.Menu("Settings");
            // The regex captures the bracketed number of the picker whose option list starts with
            // SINGLE, so choose reaches that picker wherever the page puts it.
            app.Phone.Do("choose " + Regex.Match(settings, @"\[(\d+)\] Picker: \w+  <SINGLE").Groups[1].Value + " SINGLE");
            app.Menu("Tickets");
            // The camera tab is opened again after the setting changes; in SINGLE mode one tap
            // adds one picture, taking the count from 3 to 4.
            OpenCameraTab(app, "2601010002");
            app.Phone.Do("tap From Gallery");
            app.Phone.WaitFor(s => s.Contains("4 pictures attached"));
            // Equal on the full list, not only the wait for 4, fails if more than 4 uploads were
            // recorded by then.
            Assert.Equal(4, Uploads(app.Server, 4).Count);
            Assert.Null(app.Phone.Crash);
        }

        [Fact]
        public void GalleryOnlyForAdminsHidesItFromAUserAndADeniedCameraAsksForAccess()
        {
            // The setting is changed on a server started here, before AppSession is built on it,
            // so the app sees Y from its first login.
            var server = ServerHost.Start();
            lock (server.State)
                server.State.Settings.Values[server.State.Settings.Keys.IndexOf("ANDROID_FROMGALLERY_ONLYADMIN")] = "Y";
            using var app = new AppSession(server);
            app.ToTicketList("alice", "alice123");
            string screen = OpenCameraTab(app, "2601010002");
            Assert.Contains("[ Take Photo ]", screen);
            Assert.DoesNotContain("From Gallery", screen);

            // With camera permission off, Take Photo gives an alert, then the system prompt;
            // denying that gives a second alert and leaves no picture attached.
            PhoneState.SetPermission(PhoneState.Camera, false); // revoked in Android's settings
            app.Phone.Do("tap Take Photo");
            // Waiting on the bare ALERT prefix catches whichever alert comes first; the next
            // assert pins down which one it was.
            screen = app.Phone.WaitFor(s => s.Contains("ALERT "));
            Assert.Contains("ALERT Need Camera Access", screen);
            app.Phone.Do("answer OK");
            app.Phone.WaitFor(s => s.Contains("PERMISSION Allow Polaris to use Camera"));
            app.Phone.Do("deny");
            app.Phone.WaitFor(s => s.Contains("ALERT Camera Denied"));
            app.Phone.Do("answer OK");
            Assert.Contains("No Pictures Attached", app.Phone.Screen());
        }

        [Fact]
        public void TheQueuePageShowsQueuedResponsesAndPicturesAndSendsThemOnceTheServerIsReachable()
        {
            using var app = new AppSession();
            // QueueWhileDown leaves the server stopped with one photo and two responses queued;
            // queued holds those two responses in queueing order.
            var queued = QueueWhileDown(app, 2);

            string screen = app.Menu("Queue");
            screen = app.Phone.WaitFor(s => s.Contains("2 responses queued"));
            Assert.Contains(queued[0].Ticket, screen);
            Assert.Contains(queued[1].Description, screen);
            // Rows are read from the QueuePage's Responses inside OnUi, and ToList copies them
            // while still on the UI thread.
            var rows = app.Phone.OnUi(() => ((QueuePage)app.Phone.CurrentPage).Responses.ToList());
            // Each row shows the Color that QueueResponses gave its response, and each carries
            // code 001.
            Assert.Equal(new[] { "#FF8800", "#FF8800" }, rows.Select(r => r.Color));
            Assert.All(rows, r => Assert.Equal("001", r.Response));

            app.Phone.Do("tap Send Now"); // still down: nothing leaves the queue
            // GetQueuedResponses reads the app's local queue for the LOCATE origin; Result blocks
            // on the task.
            Assert.Equal(2, TicketManager.GetQueuedResponses("LOCATE").Result.Count);
            app.Server.Restart();
            app.Phone.Do("tap Send Now");
            app.Phone.WaitFor(s => s.Contains("No responses in queue"));
            // Two successful responses on the server match the two that were queued.
            lock (app.Server.State)
                Assert.Equal(2, app.Server.State.Responses.Count(r => r.Success));

            // Queued pictures are on the Attachments view and are sent by their own Send Now,
            // apart from the responses.
            app.Phone.Do("tap Attachments");
            app.Phone.WaitFor(s => s.Contains("1 picture queued"));
            app.Phone.Do("tap Send Now");
            app.Phone.WaitFor(s => s.Contains("No pictures in queue"));
            Uploads(app.Server, 1);
            // Both local queues, responses and attachments, must end empty.
            Assert.Empty(TicketManager.GetQueuedResponses("LOCATE").Result);
            Assert.Empty(TicketManager.GetQueuedAttachments().Result);
        }

        [Fact]
        public void TheThreeMinuteCycleSendsTheQueueAndTheStatusLogin()
        {
            using var app = new AppSession();
            // Leaves one response and one photo queued; the restart makes the server reachable
            // before the cycle runs.
            QueueWhileDown(app, 1);
            app.Server.Restart();

            // The timer command runs the background cycle once; that single run must send the
            // photo, the response and a STATUS login by bob initiated by APP.
            app.Phone.Do("timer");
            Uploads(app.Server, 1);
            // The response and the login are checked in one WaitUntil, so the test does not depend
            // on which the server records first.
            WaitUntil(app.Server, s => s.Responses.Count(r => r.Success) == 1
                && s.Logins.Any(l => l.Username == "bob" && l.InitiatedBy == "APP" && l.Reason == "STATUS" && l.Authenticated));
            Assert.Empty(TicketManager.GetQueuedResponses("LOCATE").Result);
        }

        // With the server down, a photo is taken on a ticket and n responses are queued.
        static LocateTicketResponse[] QueueWhileDown(AppSession app, int n)
        {
            app.ToTicketList();
            OpenCameraTab(app, "2601010002");
            app.Server.Stop();
            app.Phone.Do("tap Take Photo");
            // Waiting for the queued photo makes sure it is stored before any response is queued.
            app.Phone.WaitFor(s => s.Contains("1 queued"));
            // Responses are queued through TicketManager directly, not through the respond page's
            // UI.
            return QueueResponses(app.Server, n);
        }

        static string OpenCameraTab(AppSession app, string ticket)
        {
            // Opens the ticket on its camera.png tab and returns the first screen showing Take
            // Photo.
            app.OpenTicket(ticket, "camera.png");
            return app.Phone.WaitFor(s => s.Contains("[ Take Photo ]"));
        }

        // Queues responses (code 001) to open ABC tickets of route R1 through TicketManager's queue, as the respond page does.
        static LocateTicketResponse[] QueueResponses(ServerHost server, int n)
        {
            ServerTicket[] tickets;
            // Tickets are picked and copied to an array inside the lock so the query never runs
            // after it is released; Take(n) gives fewer than n when fewer match, and the caller
            // then gets fewer.
            lock (server.State)
                tickets = server.State.Tickets.Where(t => t.Data.Origin == "LOCATE" && !t.Closed && t.Route == "R1" && t.Get("Org") == "ABC").Take(n).ToArray();
            // Each response takes its server ticket's ID and the ticket number with the MU prefix
            // the lists show.
            var list = tickets.Select(t => new LocateTicketResponse
            {
                ID = t.Data.ID, ResponseDate = DateTime.Now, Response = "001", Ticket = "MU " + t.Get("Ticket"),
                Description = t.Get("Member") + " queued", Color = "#FF8800", TextColor = "#000000", BorderColor = "#000000",
            }).ToArray();
            // Each QueueResponse is waited on in turn, so all are stored, in list order, before
            // the list is returned.
            foreach (var r in list)
                TicketManager.QueueResponse(r).Wait();
            return list;
        }

        static System.Collections.Generic.List<UploadRecord> Uploads(ServerHost server, int n)
        {
            // Returns a copy of every upload once at least n exist; callers that need exactly n
            // compare the count themselves.
            WaitUntil(server, s => s.Uploads.Count >= n);
            lock (server.State) return server.State.Uploads.ToList();
        }

        static void WaitUntil(ServerHost server, Func<ServerState, bool> condition)
        {
            // The deadline uses UtcNow, so local clock changes do not stretch or shorten the 30
            // seconds.
            var until = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                // The condition runs under the State lock, so it never sees the server halfway
                // through an update.
                lock (server.State) if (condition(server.State)) return;
                // Once the deadline has passed, this assert fails the test with the message
                // instead of polling forever; otherwise it sleeps 50 ms and checks again.
                Assert.True(DateTime.UtcNow < until, "The server did not record what was waited for.");
                Thread.Sleep(50);
            }
        }
    }
}
