/*
 * Checks the ticket lists end to end through AppSession and, in the last tests, the filter classes
 * directly. AddTicket clones a server ticket's values under new ones, Rows reduces each list row
 * to "title | member", and Menu opens a page from the side menu and waits until the menu has
 * closed. Page titles carry counts such as Tickets, Due Soon, Nearby and Filtered, which the waits
 * key on before rows are compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Polaris.Data;
using PolarisApi;
using PolarisApi.Tickets;
using QuataNex;
using Server;
using SQLite;
using Xunit;

namespace TelriLor.Tests
{
    /// <summary>The ticket lists (open, due soon, nearby, search), Refresh Tickets, paging and the side menu.</summary>
    [Collection("App")]
    public class TicketListTests
    {
        // A LOCATE ticket on the server: a copy of 1009 (900 LOUISIANA ST) with its own id, number, priority and due date.
        static void AddTicket(ServerHost server, long id, string number, string priority, DateTime due, string route = "R1")
        {
            lock (server.State)
            {
                // The values go into a new case-insensitive dictionary, so the clone shares
                // nothing with 1009's; TypeOfMsg is EMERGENCY only for priority 52.
                var values = new Dictionary<string, string>(server.State.Find("LOCATE", 1009).Data.Values, StringComparer.OrdinalIgnoreCase)
                {
                    ["Ticket"] = number, ["Priority"] = priority, ["Route"] = route,
                    ["DueBy"] = due.ToString("yyyy-MM-ddTHH:mm:ss"), ["TypeOfMsg"] = priority == "52" ? "EMERGENCY" : "NORMAL",
                };
                // The new ticket is open, on the given route (R1 by default) and visible on the
                // app's next refresh.
                server.State.Tickets.Add(new ServerTicket { Data = new TicketData { ID = id, Origin = "LOCATE", Values = values } });
            }
        }

        // The list's rows as "title | member", in order.
        static List<string> Rows(string screen) => screen.Split('\n').Where(l => l.Contains("Row: "))
            .Select(l => string.Join(" | ", l.Substring(l.IndexOf("Row: ") + 5).Split(" | ").Take(2))).ToList();

        static string Menu(AppSession app, string button, string page)
        {
            // The opened menu must show Logout; the wait then excludes Logout, so the screen
            // returned is the new page with the menu closed.
            Assert.Contains("[ Logout ]", app.Phone.Do("tap Menu"));
            app.Phone.Do("tap " + button);
            return app.Phone.WaitFor(s => s.Contains("=== " + page) && !s.Contains("[ Logout ]"));
        }

        [Fact]
        public void OpenTicketsShowInIndexOrderColouredByLegend()
        {
            using var app = new AppSession();
            app.ToTicketList();
            // Waiting for FF 5001 as well as the count makes sure the whole list has loaded.
            string screen = app.Phone.WaitFor(s => s.Contains("=== TicketListPage: 7 Tickets ===") && s.Contains("FF 5001"));
            // priority 2 by due date, then priority 52; siblings (same number, other member) share their ticket's row
            Assert.Equal(new[] { "MU 2601010002 | XYZ01", "MU 2601010001 | ABC01", "MU 2601010008 | XYZ01", "FF 5001 | Check pedestal damage", "MU 2601010003 | ABC01" }, Rows(screen));
            // its due date is the server's "now-3h"
            Assert.Contains("Row: MU 2601010002 | XYZ01 | WATER SERVICE REPAIR | " + DateTime.Now.AddHours(-3).ToString("MM/dd") + " | 410 ELGIN ST | NORMAL  (#C62828)", screen);
            // The priority 52 ticket's row shows EMERGENCY with its own suffix.
            Assert.Contains("| 88 PRAIRIE ST | EMERGENCY  (#000000)", screen);
        }

        [Fact]
        public void RefreshShowsTicketsAddedAndDropsTicketsClosedOnTheServer()
        {
            using var app = new AppSession();
            app.ToTicketList();
            app.Phone.WaitFor(s => s.Contains("MU 2601010002"));
            // Closing server ticket 1003 removes the MU 2601010002 row, taking the count from 7 to
            // 6.
            lock (app.Server.State) app.Server.State.Find("LOCATE", 1003).Closed = true;
            app.Phone.Do("tap Refresh Tickets");
            app.Phone.WaitFor(s => s.Contains("6 Tickets") && !s.Contains("MU 2601010002"));
            // A new open ticket brings the count back to 7 on the next refresh.
            AddTicket(app.Server, 1013, "2601010099", "2", DateTime.Now.AddHours(3));
            app.Phone.Do("tap Refresh Tickets");
            app.Phone.WaitFor(s => s.Contains("7 Tickets") && s.Contains("MU 2601010099"));
        }

        [Fact]
        public void TenPerPageSplitsTwelveTicketsOverTwoPagesEachOnce()
        {
            using var app = new AppSession();
            app.ToTicketList("alice", "alice123");
            Menu(app, "Settings", "SettingsPage");
            // Picker 3 of the settings page sets 10 tickets a page.
            app.Phone.Do("choose 3 10");
            string first = Menu(app, "Tickets", "TicketListPage: 12 Tickets");
            first = app.Phone.WaitFor(s => s.Contains("page 1 of 2") && s.Contains("Row: "));
            // Swiping left moves to the next page.
            app.Phone.Do("swipe left");
            string second = app.Phone.WaitFor(s => s.Contains("page 2 of 2") && s.Contains("Row: "));
            var rows = Rows(first).Concat(Rows(second)).ToList();
            // 12 open tickets, two of them siblings of others: ten rows, none twice, the last (an emergency) shown
            Assert.Equal(10, rows.Count);
            // Distinct finds any row shown twice across the two pages.
            Assert.Equal(rows.Count, rows.Distinct().Count());
            Assert.Contains("MU 2601010003 | ABC01", Rows(second));
        }

        [Fact]
        public void DueSoonListsTicketsDueWithinABusinessDayAndEmergenciesOnce()
        {
            using var app = new AppSession();
            // Two tickets due in seven days: priority 2 stays out of Due Soon while priority 52
            // comes in, so 9 tickets give 8 due soon.
            AddTicket(app.Server, 1013, "2601010098", "2", DateTime.Now.AddDays(7));
            AddTicket(app.Server, 1014, "2601010097", "52", DateTime.Now.AddDays(7));
            app.ToTicketList();
            app.Phone.WaitFor(s => s.Contains("9 Tickets") && s.Contains("Row: "));
            Menu(app, "Due Soon", "TicketListPage");
            string screen = app.Phone.WaitFor(s => s.Contains("Due Soon ===") && s.Contains("Row: "));
            Assert.Contains("=== TicketListPage: 8 Due Soon ===", screen);
            Assert.Contains("MU 2601010097", screen);
            Assert.DoesNotContain("MU 2601010098", screen);
            // No row appears twice in the Due Soon list.
            Assert.Equal(Rows(screen).Count, Rows(screen).Distinct().Count());
        }

        [Fact]
        public void NearbyIsEmptyWithoutLocationAndOrdersByPriorityThenDistance()
        {
            using var app = new AppSession();
            AddTicket(app.Server, 1013, "2601010098", "2", DateTime.Now.AddDays(7));
            app.ToTicketList();
            app.Phone.WaitFor(s => s.Contains("8 Tickets") && s.Contains("Row: "));
            string screen = Menu(app, "Nearby", "TicketListPage");
            // With no GPS position the Nearby list is empty.
            screen = app.Phone.WaitFor(s => s.Contains("0 Nearby"));
            Assert.Empty(Rows(screen));
            app.Phone.Do("gps 29.7590 -95.3690"); // at 900 LOUISIANA ST
            // Nearby is opened again so the list is built with the new position.
            Menu(app, "Nearby", "TicketListPage");
            screen = app.Phone.WaitFor(s => s.Contains("7 Nearby") && s.Contains("MU 2601010003"));
            // Only MU rows are compared; other rows are left out of the order check.
            var rows = Rows(screen).Where(r => r.StartsWith("MU")).ToList();
            Assert.Equal(new[] { "MU 2601010008 | XYZ01", "MU 2601010001 | ABC01", "MU 2601010002 | XYZ01", "MU 2601010003 | ABC01" }, rows);
        }

        [Fact]
        public void SearchListsTicketsMatchingAnyCriterionWithTheFilteredBanner()
        {
            using var app = new AppSession();
            app.ToTicketList();
            app.Phone.WaitFor(s => s.Contains("Row: "));
            // The route picker starts at "-" with R1 as its option.
            Assert.Contains("Picker: -  <R1>", Menu(app, "Search", "SearchPage"));
            // A ticket number fragment and a street are entered; matching either is enough, and
            // three tickets fill two rows because siblings share one.
            app.Phone.Do("type 3 0008");
            app.Phone.Do("type 5 prairie");
            app.Phone.Do("tap SEARCH");
            string screen = app.Phone.WaitFor(s => s.Contains("Filtered ===") && s.Contains("Row: "));
            Assert.Contains("=== TicketListPage: 3 Filtered ===", screen);
            Assert.Contains("Tickets are being filtered", screen);
            Assert.Equal(new[] { "MU 2601010008 | XYZ01", "MU 2601010003 | ABC01" }, Rows(screen));
        }

        [Fact]
        public void TheSideMenuOpensEachPage()
        {
            using var app = new AppSession();
            app.ToTicketList();
            Assert.Contains("Due Soon ===", Menu(app, "Due Soon", "TicketListPage: "));
            Assert.Contains("Tickets ===", Menu(app, "Tickets", "TicketListPage: "));
            Assert.Contains("Nearby ===", Menu(app, "Nearby", "TicketListPage: "));
            Menu(app, "Maps", "MapPage");
            Menu(app, "Search", "SearchPage");
            Menu(app, "Queue", "QueuePage");
            Menu(app, "Settings", "SettingsPage");
            Menu(app, "Routes", "RoutesPage");
            // The Routes page needs CONTINUE to return to the list, which can take up to 60
            // seconds.
            app.Phone.Do("tap CONTINUE");
            app.Phone.WaitFor(s => s.Contains("=== TicketListPage"), TimeSpan.FromSeconds(60));
            Menu(app, "Logout", "LoginPage");
        }

        // --- the rules the lists rest on ---

        [Fact]
        public void DaysDueSkipWeekendsAndHolidaysAndPagesHoldEachTicketOnce()
        {
            var filter = new FilterDueSoon();
            DateTime today = DateTime.Now.Date;
            // A due date two days past counts zero days due.
            Assert.Equal(0, filter.GetDaysDue(today.AddDays(-2)));
            Assert.Equal(5, filter.GetDaysDue(today.AddDays(7))); // any seven days hold one Saturday and one Sunday
            // The first day from today on that is not a weekend, so the holiday always falls
            // inside the seven days.
            DateTime weekday = Enumerable.Range(0, 7).Select(i => today.AddDays(i)).First(d => d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday);
            // One weekday holiday takes the count from 5 to 4; finally loads an empty list so the
            // holiday does not stay for later tests.
            Polaris.Holidays.Load(new GeneralResult { Response = new ListResponse<HolidayResponse> { Items = { new HolidayResponse { HolidayDate = weekday } } } });
            try { Assert.Equal(4, filter.GetDaysDue(today.AddDays(7))); }
            finally { Polaris.Holidays.Load(new GeneralResult { Response = new ListResponse<HolidayResponse>() }); }

            // A throwaway SQLite file is deleted after the connection closes.
            string file = Path.Combine(Path.GetTempPath(), "telrilor-paging-" + Guid.NewGuid().ToString("N") + ".db");
            var db = new SQLiteAsyncConnection(file);
            try
            {
                db.CreateTableAsync<TicketIndex>().Wait();
                // 25 downloaded LOCATE indexes with Order 1 to 25.
                for (int i = 1; i <= 25; i++)
                    db.InsertAsync(new TicketIndex { Index = i, Origin = "LOCATE", Order = i, Downloaded = true }).Wait();
                // Pages 0 to 2 of 10 give 10, 10 and 5 rows, which must be 1 to 25 once each and
                // in order.
                var shown = Enumerable.Range(0, 3).SelectMany(p => new FilterOpenTickets().Query(db, p, 10).Result).Select(t => (int)t.Index);
                Assert.Equal(Enumerable.Range(1, 25), shown);
            }
            finally { db.CloseAsync().Wait(); File.Delete(file); }
        }

        [Fact]
        public void SortsRankByPriorityThenDueDateThenDistance()
        {
            DateTime now = DateTime.Now;
            var nearLater = new LocateTicket { Priority = 2, DueBy = now.AddHours(2), Distance = 1 };
            var farSooner = new LocateTicket { Priority = 2, DueBy = now.AddHours(1), Distance = 5 };
            var emergencySooner = new LocateTicket { Priority = 52, DueBy = now.AddHours(1) };
            // each key decides alone: a sooner due date beats a shorter distance, a lower priority a sooner due date
            Assert.Equal(new ITicket[] { farSooner, nearLater }, new FilterDueSoon().Sort(new List<ITicket> { nearLater, farSooner }));
            // FilterSearch with all criteria null ranks priority 2 ahead of 52, though the 52 is
            // due sooner.
            Assert.Equal(new ITicket[] { nearLater, emergencySooner }, new FilterSearch(null, null, null, null).Sort(new List<ITicket> { emergencySooner, nearLater }));
        }

        [Fact]
        public void PagesCutTheWholeSortedListNotTheTicketsStoredFirst()
        {
            using var app = new AppSession();
            app.ToTicketList("alice", "alice123");
            app.Phone.WaitFor(s => s.Contains("Row: "));
            app.Phone.Do("gps 29.7590 -95.3690"); // at 900 LOUISIANA ST: the nearest tickets are not the first ones stored
            foreach (Polaris.ITicketFilter filter in new Polaris.ITicketFilter[] { new FilterNearby(), new FilterNearbyAll() })
            {
                // The whole sorted list for each filter, as origin plus ID.
                var all = Polaris.TicketManager.GetTickets(filter).Result.Select(t => t.Origin + t.ID).ToList();
                // (Count + 2) / 3 rounds up: 10 tickets give 4 pages of 3, the last holding 1.
                var paged = Enumerable.Range(0, (all.Count + 2) / 3).SelectMany(p => Polaris.TicketManager.TicketIndices.GetPageTickets(p, 3, filter).Result).Select(t => t.Origin + t.ID);
                // The pages joined in order must equal the whole sorted list.
                Assert.Equal(all, paged);
            }
        }
    }
}
