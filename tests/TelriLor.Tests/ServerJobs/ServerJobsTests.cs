/*
 * Runs library calls against the server that LibSession starts in-process, checking the client's
 * results and what the server recorded in its State. Every test logs in first, which fills
 * ApiController's token and endpoints for the controllers that follow. The ticket tests also
 * download the index and batches before reading the local databases. Server.Stop and Restart take
 * the server away mid-test to check cached files, queued responses and endpoint failover. All the
 * client state involved is static, so each test builds a new LibSession and disposes it at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Polaris;
using Polaris.Filters;
using PolarisApi;
using PolarisApi.Attachments;
using PolarisApi.Responses;
using PolarisApi.Tickets;
using QuataNex;
using QuataNex.Controllers;
using Xunit;

namespace TelriLor.Tests
{
    /// <summary>The library jobs that talk to the server, through the project's controllers and TicketManager.</summary>
    [Collection("App")]
    public class ServerJobsTests
    {
        /// <summary>
        /// The Ticket text is "MU " plus the ID, the same prefix the ticket pages show in their
        /// titles.
        /// </summary>
        static LocateTicketResponse Resp(long id, string code) =>
            new LocateTicketResponse { ID = id, Response = code, Memo = "marked", ResponseDate = DateTime.Now, Ticket = "MU " + id };

        [Fact]
        public async Task LogInWithGoodAndWrongPasswordRegisterPushAndLogOut()
        {
            using var s = new LibSession();
            // A wrong password comes back as InvalidCredentials, not as a thrown error.
            Assert.Equal(LoginStatus.InvalidCredentials, (await s.Login("bob", "wrong")).Status);
            var ok = await s.Login();
            Assert.Equal(LoginStatus.OK, ok.Status);
            Assert.Equal("DEMO", ok.Response.Database);
            // Login also fills the endpoint map, so TICKETS_V1 resolves to a relative path
            // afterwards.
            Assert.Equal("api/v1/tickets/", ApiController.Endpoints["TICKETS_V1"]);

            Assert.True(await new LoginController().RegisterPushToken("install-1", "fcm-token"));
            // The server's State logs each registration, and Single also proves exactly one was
            // sent.
            Assert.Equal("fcm-token", s.Server.State.PushRegistrations.Single()["PushToken"]);

            await new LoginController().Logout("install-1", "bob", "ANDROID");
            Assert.Equal("install-1", s.Server.State.Logouts.Single()["InstallID"]);
            // After logout the token is refused, so a route fetch returns Unauthorized.
            Assert.Equal(GeneralStatus.Unauthorized, (await new DatabaseController().FetchRoutes(s.File("routes.json"))).Status);
        }

        [Fact]
        public async Task UnauthorizedRequestLogsInAgainAndRetries()
        {
            using var s = new LibSession();
            await s.Login("alice", "alice123");
            // AuthInfo holds the credentials used to log in again when a request is refused.
            ApiController.AuthInfo = new ApiController.AuthenticationData { Username = "alice", Password = "alice123", Platform = "ANDROID", InstallID = "install-1", Version = "1.0" };
            // A token the server rejects forces the re-login path.
            ApiController.Token = "expired";
            int raised = 0;
            ApiController.ReauthorizeHandler h = () => raised++;
            ApiController.Reauthorize += h;
            try
            {
                // The fetch succeeds after the automatic re-login, which the server records with
                // the reason TOKEN.
                var r = await new DatabaseController().FetchRoutes(s.File("routes.json"));
                Assert.Equal(GeneralStatus.OK, r.Status);
                Assert.True(((RouteResponse)r.Response).Assigned);
                Assert.Equal("TOKEN", s.Server.State.Logins.Last().Reason);

                // With a wrong stored password the re-login fails as well, and Unauthorized
                // reaches the caller.
                ApiController.AuthInfo.Password = "changed";
                ApiController.Token = "expired";
                Assert.Equal(GeneralStatus.Unauthorized, (await new DatabaseController().FetchRoutes(s.File("routes.json"))).Status);
                // Reauthorize was raised once for each of the two refused fetches.
                Assert.Equal(2, raised);
            }
            finally { ApiController.Reauthorize -= h; }
        }

        [Fact]
        public async Task RoutesAreReadAndChosen()
        {
            using var s = new LibSession();
            await s.Login();
            var dc = new DatabaseController();
            // The default user starts unassigned, on R1 out of three available routes.
            var r = (RouteResponse)(await dc.FetchRoutes(s.File(Paths.RoutesFile))).Response;
            Assert.False(r.Assigned);
            Assert.Equal(new[] { "R1" }, r.CurrentRoutes);
            Assert.Equal(new[] { "R1", "R2", "R3" }, r.Routes);

            // SetRoutes takes up to three routes, with null for unused slots; the unknown route R9
            // is refused.
            Assert.True(await dc.SetRoutes("R2", "R3", null));
            Assert.False(await dc.SetRoutes("R9", null, null));
            // Fetching again rewrites the routes file, so LoadRoutes reads the new R2 and R3
            // choice into TicketManager.Routes.
            await dc.FetchRoutes(s.File(Paths.RoutesFile));
            Assert.True(await TicketManager.LoadRoutes(s.File(Paths.RoutesFile)));
            Assert.Equal(new[] { "R2", "R3" }, TicketManager.Routes);

            await s.Login("alice", "alice123");
            // The second user's routes are Assigned, as the re-login test shows, and that user's
            // change is refused.
            Assert.False(await dc.SetRoutes("R3", null, null));
        }

        [Fact]
        public async Task ReferenceDataIsCachedToFilesAndLoadedBack()
        {
            using var s = new LibSession();
            await s.Login();
            var dc = new DatabaseController();
            // Fetches every kind of reference data into its file while the server is still up.
            foreach (var r in new[] { await dc.FetchSettings(s.File(Paths.SettingsFile)), await dc.FetchResponses(s.File(Paths.ResponseFile)),
                await dc.FetchLocators(s.File(Paths.LocatorsFile)), await dc.FetchOriginators(s.File(Paths.OriginatorFile)),
                await dc.FetchViews(s.File(Paths.ViewsFile)), await dc.FetchHolidays(s.File(Paths.HolidaysFile)) })
                Assert.Equal(GeneralStatus.OK, r.Status);

            s.Server.Stop(); // from here on only the cached files answer
            var codes = (ResponseListResponse)(await dc.LoadOrFetchResponses(s.File(Paths.ResponseFile))).Response;
            Assert.Contains(codes.Responses, c => c.Org == "ABC" && c.RequiresPicture);
            Assert.NotEmpty(((LocatorListResponse)(await dc.LoadOrFetchLocators(s.File(Paths.LocatorsFile))).Response).Locators);
            Assert.NotEmpty(((ListResponse<ViewDefinition>)(await dc.LoadOrFetchViews(s.File(Paths.ViewsFile))).Response).Items);
            await TicketManager.LoadOriginators(s.File(Paths.OriginatorFile));
            Assert.Contains(TicketManager.Origins.Single(o => o.Name == "LOCATE").Legend.Legend, l => l.Name == "Meeting");
            // The cached settings give false for this key, overriding the default true passed in.
            Assert.False(await TicketManager.GetSettingBool("ANDROID_FROMGALLERY_ONLYADMIN", true));
            Holidays.Load(await dc.LoadOrFetchHolidays(s.File(Paths.HolidaysFile)));
            // IsHoliday answers from the list loaded out of the cached holidays file.
            Assert.True(Holidays.IsHoliday(new DateTime(2026, 12, 25)));
        }

        [Fact]
        public async Task TicketIndexAndBatchesFillTheDatabasesAndDropTicketsGoneFromTheIndex()
        {
            using var s = new LibSession();
            await s.Login();
            await s.DownloadAll();
            // After download there are seven tickets on the default user's route across LOCATE and
            // FREEFORM.
            Assert.Equal(7, await new TicketManager().GetTicketTotal());
            var locates = await TicketManager.GetDatabase("LOCATE");
            var sibling = (LocateTicket)await locates.GetTicket(1002);
            Assert.Equal(("2601010001", "ABC02", "R1"), (sibling.Ticket, sibling.Member, sibling.Route));
            Assert.True(sibling.DueBy > DateTime.Now && sibling.NdResp);
            Assert.Equal("FF 5001", (await (await TicketManager.GetDatabase("FREEFORM")).GetTicket(5001)).GetTitle());
            var all = (await TicketManager.GetTickets()).Select(t => t.ID).ToList();
            Assert.Equal(7, all.Count);
            // Page 0 of size 5 holds the first five IDs in GetTickets order, and page 1 holds the
            // remaining two, so pages are zero-based and share that order.
            Assert.Equal(all.Take(5), (await TicketManager.TicketIndices.GetPage(0, 5, new FilterAllTickets())).Select(i => i.Index));
            Assert.Equal(all.Skip(5), (await TicketManager.TicketIndices.GetPageTickets(1, 5, new FilterAllTickets())).Select(t => t.ID));

            // Moving to R3 and downloading again drops 1002, which is gone from the index, and
            // adds R3 tickets such as 1012; the total falls from 7 to 2.
            Assert.True(await new DatabaseController().SetRoutes("R3", null, null));
            await s.DownloadAll();
            Assert.Null(await locates.GetTicket(1002));
            Assert.Equal("R3", ((LocateTicket)await locates.GetTicket(1012)).Route);
            Assert.Equal(2, await new TicketManager().GetTicketTotal());
        }

        [Fact]
        public async Task ResponsesAreSentSingleAndBatchedAndQueuedWhileTheServerIsDown()
        {
            using var s = new LibSession();
            await s.Login();
            await s.DownloadAll();
            // A single send and a two-item batch both succeed, leaving nothing queued.
            Assert.True(await TicketManager.SendResponse(Resp(1003, "010")));
            Assert.True(await TicketManager.SendResponses(new List<IResponse> { Resp(1001, "001"), Resp(1002, "001") }));
            Assert.Empty(await TicketManager.GetQueuedResponses("LOCATE"));
            Assert.False(await TicketManager.SendResponse(Resp(1003, "010"))); // already closed
            // The server logged the first three responses as successful.
            Assert.All(s.Server.State.Responses.Take(3), r => Assert.True(r.Success));

            s.Server.Stop();
            // With the server stopped, the send fails and is queued. The queue now holds two
            // responses, the earlier refused 1003 and this 1009.
            Assert.False(await TicketManager.SendResponse(Resp(1009, "010")));
            Assert.Equal(2, (await TicketManager.GetQueuedResponses("LOCATE")).Count);

            s.Server.Restart();
            // An attachment for ticket 1003 is queued before the queued responses are sent.
            await TicketManager.QueueAttachment(new Attachment { TicketID = 1003, Origin = "LOCATE", Filename = s.File("p.jpg"), AttachDate = DateTime.Now });
            var sent = new List<(long, bool)>();
            // The callback runs once per queued response with its outcome: 1003 is refused again
            // while 1009 goes through.
            await TicketManager.SendAllResponses("LOCATE", (r, ok, text) => sent.Add((r.ID, ok)));
            Assert.Equal(new[] { (1003L, false), (1009L, true) }, sent.OrderBy(x => x.Item1));
            Assert.Equal(new[] { 1003L }, (await TicketManager.GetQueuedResponses("LOCATE")).Select(r => r.ID)); // refused: kept for a later try
            // The attachment is still queued, with Deleted still 0.
            Assert.Equal(0, Assert.Single(await TicketManager.GetQueuedAttachments()).Deleted);
            await s.DownloadAll();
            Assert.Equal(3, await new TicketManager().GetTicketTotal()); // 1004, 1010, 5001 are left open
        }

        [Fact]
        public async Task RerouteMovesTicketsOffTheUsersIndex()
        {
            using var s = new LibSession();
            await s.Login("alice", "alice123");
            var tc = new TicketsController();
            var req = new TicketBatchReroute { Route = "R3" };
            // Each batch item names one origin and the ticket IDs to move.
            req.Items.Add(new TicketBatchItem { Origin = "LOCATE", Indices = { 1001, 1002 } });
            Assert.Equal(GeneralStatus.OK, (await tc.RerouteTickets(req)).Status);
            Assert.Equal("R3", s.Server.State.Find("LOCATE", 1002).Route);
            var index = (ListResponse<TicketIndexResponse>)(await tc.GetTicketIndices()).Response;
            // The index groups IDs by priority, so the groups are flattened to check which tickets
            // remain.
            var ids = index.Items.SelectMany(i => i.Priorities).SelectMany(p => p.Indices).ToList();
            Assert.Contains(1003, ids);
            Assert.DoesNotContain(1001, ids);
            req.Route = "R9";
            // Reusing the same request with the unknown route R9 gives InvalidStatus.
            Assert.Equal(GeneralStatus.InvalidStatus, (await tc.RerouteTickets(req)).Status);
        }

        [Fact]
        public async Task MapKeyAndAvlPositions()
        {
            using var s = new LibSession();
            await s.Login();
            var mc = new MapController();
            var key = (MapKeyResponse)(await mc.FetchKey("parcels", "a1b2c3")).Response;
            // A known layer and code return the layer's key together with an expiry time in the
            // future.
            Assert.Equal("demo-parcels-0001", key.Key);
            Assert.True(key.ExpiresOn > DateTime.Now);
            // A wrong code gives InvalidStatus instead of a key.
            Assert.Equal(GeneralStatus.InvalidStatus, (await mc.FetchKey("parcels", "nope")).Status);
            var avl = (ListResponse<AvlResponse>)(await mc.FetchAVL("DEMO")).Response;
            // AVL positions are fetched per database and include a locator's bearing.
            Assert.Contains(avl.Items, a => a.Locator == "Bob Lane" && a.Bearing == 270);
        }

        [Fact]
        public async Task EndpointFailoverMovesFromADeadToALiveAddress()
        {
            using var s = new LibSession();
            // DeadUrl names a loopback port that was free a moment ago, so connecting to it fails;
            // it is listed before the live address.
            string dead = LibSession.DeadUrl();
            s.PointAt(dead, s.Server.Url);
            Assert.Equal(LoginStatus.OK, (await s.Login()).Status);
            // After failing on the dead address, the client remembers the live one as its last
            // endpoint.
            Assert.Equal(s.Server.Url, EndpointManager.GetLastEndpoint("MOBILEAPI"));

            s.Server.Stop(); // both dead: it wraps to the first and gives up
            Assert.Equal(GeneralStatus.Timeout, (await new DatabaseController().FetchRoutes(s.File("routes.json"))).Status);
            // Once both addresses fail, the last endpoint wraps back to the first, dead one.
            Assert.Equal(dead, EndpointManager.GetLastEndpoint("MOBILEAPI"));
        }
    }
}
