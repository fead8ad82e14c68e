/*
 * Drives the running app through an AppSession against its server. Tests open tickets from the
 * ticket list and check three things: the phone's screen text, named Xamarin.Forms elements on the
 * current page, and the phone's record of apps it opened. Named follows a chain of FindByName
 * lookups from a page down to a nested element. Opened filters the phone's records by kind so the
 * navigation tests can count hand-offs to other apps. Each test starts its own session and reaches
 * the ticket list before anything else, and the "App" collection keeps these tests from running in
 * parallel with the other classes in it.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xunit;

namespace TelriLor.Tests
{
    /// <summary>Jobs 10, 14 and 15: the ticket page (field list, raw text, history, map) and the all-tickets map.</summary>
    [Collection("App")]
    public class TicketPageTests
    {
        // Ticket 2601010002 (ID 1003, member XYZ01, org XYZ, priority 2, due 3 hours before the server started: "NormalNow").
        const string Late = "2601010002";

        /// <summary>
        /// Each name is looked up inside the element found by the previous one, so "rawView",
        /// "webView" reaches a child of a child. A missing name in the middle of the path throws on
        /// the next lookup, while a missing last name just yields null.
        /// </summary>
        static T Named<T>(Element root, params string[] path) where T : class
        {
            object e = root;
            foreach (string name in path)
                e = ((Element)e).FindByName(name);
            return (T)e;
        }

        /// <summary>
        /// Keeps records in the order the phone logged them; for kind "Map" each text is what was
        /// handed to the map app, such as "29.7,-95.3 Driving".
        /// </summary>
        static string[] Opened(AppSession app, string kind) =>
            app.Phone.Records.Where(r => r.Kind == kind).Select(r => r.Text).ToArray();

        [Fact]
        public void ATappedTicketShowsItsFieldsInLegendColoursAndTheRawTextChoiceHoldsForTheNextTicket()
        {
            using var app = new AppSession();
            app.ToTicketList();

            // OpenTicket returns the screen text, which by default lists the ticket's fields,
            // hence the "Due By Date:" label.
            string screen = app.OpenTicket(Late);
            Assert.Contains("Due By Date:", screen);
            Assert.Contains("410 ELGIN ST", screen);
            // Reads the header background, the ticket label's text colour and the view's
            // visibility inside Phone.OnUi, which hands back the lambda's tuple.
            var (header, text, visible) = app.Phone.OnUi(() =>
            {
                var page = app.Phone.CurrentPage;
                var list = Named<RawListTicketView>(page, "rawListView");
                return (Named<StackLayout>(list, "ticketHeader").BackgroundColor, Named<Label>(list, "lblTicket").TextColor, list.IsVisible);
            });
            Assert.True(visible);
            // The header and text colours come from the legend picked for this overdue ticket.
            Assert.Equal(Color.FromHex("#C62828"), header);
            Assert.Equal(Color.FromHex("#FFFFFF"), text);

            // The switch replaces the field list with the ticket's raw locate request text.
            screen = app.Phone.Do("tap Switch Ticket View");
            Assert.Contains("LOCATE REQUEST " + Late, screen);
            Assert.DoesNotContain("Due By Date:", screen);

            // The raw-text choice outlives the page: the next ticket opens straight into raw text
            // without a second tap.
            app.Phone.Do("back");
            screen = app.OpenTicket("2601010003");
            Assert.Contains("LOCATE REQUEST 2601010003 REV 00 EMERGENCY", screen);
            Assert.DoesNotContain("Due By Date:", screen);
            // The raw view renders HTML through a WebView inside rawView, and its inline style
            // carries this emergency ticket's colours.
            string html = app.Phone.OnUi(() => ((HtmlWebViewSource)Named<WebView>(app.Phone.CurrentPage, "rawView", "webView").Source).Html);
            Assert.Contains("background-color: #000000; color: #FFFFFF", html);
        }

        [Fact]
        public void AfterAFreeformTicketTheNextLocateTicketOpens()
        {
            using var app = new AppSession();
            app.ToTicketList();
            // The freeform ticket is tapped by its title, and the page title confirms it opened.
            app.Phone.Do("tap FF 5001");
            app.Phone.WaitFor(s => s.Contains("=== TicketPage: FF 5001 ==="));
            app.Phone.Do("back");
            app.Phone.WaitFor(s => s.Contains("=== TicketListPage"));

            // A locate ticket must still open after a freeform one, with no crash recorded by the
            // phone.
            string screen = app.OpenTicket(Late);
            Assert.Contains("410 ELGIN ST", screen);
            Assert.Null(app.Phone.Crash);
        }

        [Fact]
        public void TheHistoryTabShowsTheOriginatorsHistoryAddressFilledForTheTicket()
        {
            using var app = new AppSession();
            app.ToTicketList();
            app.OpenTicket(Late);

            // The calendar icon opens the history tab, whose web view address the screen shows
            // after "Web: ".
            string screen = app.Phone.Do("tap calendar.png");
            // the server's HistoryURL is {SERVER}history?db={DB}&ticket={TICKET}&member={MEMBER}&org={ORG}; the app asks for https
            string expected = app.Server.Url.Replace("http://", "https://") + "history?db=DEMO&ticket=" + Late + "&member=XYZ01&org=XYZ";
            Assert.Contains("Web: " + expected, screen);
        }

        [Fact]
        public void TheTicketMapShowsTheTicketAndItsNavigationMessageOpensTheChosenNavigationApp()
        {
            using var app = new AppSession();
            app.ToTicketList();
            app.OpenTicket(Late);

            // The globe icon opens the ticket map, whose address names the ticket by its ID 1003
            // rather than by its ticket number.
            string screen = app.Phone.Do("tap globe.png");
            Assert.Contains("MobileMapV4.aspx?db=DEMO&origin=Locate&ticket=1003", screen);
            // Feeds the map page a navigation message with latitude and longitude. Under the
            // default setting, the phone records a Map open carrying those coordinates.
            app.Phone.Do("script 2 {\"type\":\"navigation\",\"data\":{\"latitude\":\"29.7441\",\"longitude\":\"-95.379\"}}");
            app.Phone.WaitFor(s => s.Contains("OPENED Map: 29.7441,-95.379"));

            // Changes the navigation choice in Settings and returns to the list, so the same
            // message now opens a launcher URL with the comma encoded as %2C.
            app.Menu("Settings");
            app.Phone.Do("choose 5 WAZE");
            app.Menu("Tickets");
            app.Phone.WaitFor(s => s.Contains("=== TicketListPage"));
            app.OpenTicket(Late);
            app.Phone.Do("tap globe.png");
            app.Phone.Do("script 2 {\"type\":\"navigation\",\"data\":{\"latitude\":\"29.7441\",\"longitude\":\"-95.379\"}}");
            app.Phone.WaitFor(s => s.Contains("OPENED Launcher: https://www.waze.com/ul?ll=29.7441%2C-95.379"));
            // Only the first message reached the map app, so the new setting took effect for the
            // reopened ticket.
            Assert.Single(Opened(app, "Map"));
        }

        [Fact]
        public void TheAllTicketsMapCarriesRoutesAndPositionAndOpensTicketsAndDirections()
        {
            using var app = new AppSession();
            app.ToTicketList();
            // The GPS position is set before the map opens, so the map address carries it as
            // Latitude and Longitude next to route R1 and a count of 25.
            app.Phone.Do("gps 29.76 -95.36");
            app.Menu("Maps");
            string screen = app.Phone.WaitFor(s => s.Contains("=== MapPage") && s.Contains("Latitude="));
            Assert.Contains("MobileMapV4.aspx?db=DEMO&origin=Locate&Route1=R1&count=25&Latitude=29.76&Longitude=-95.36&facility=true", screen);

            // A ticket message names a ticket by origin and ID. ID 1003 opens ticket 2601010002,
            // as its "MU" page title shows.
            app.Phone.Do("script 2 {\"type\":\"ticket\",\"data\":{\"origin\":\"LOCATE\",\"id\":1003}}");
            app.Phone.WaitFor(s => s.Contains("=== TicketPage: MU " + Late + " ==="));
            app.Phone.Do("back");
            app.Phone.WaitFor(s => s.Contains("=== MapPage"));

            app.Phone.Do("link 2 polaris://ticket?origin=LOCATE&id=1004");
            app.Phone.WaitFor(s => s.Contains("=== TicketPage: MU 2601010003 ==="));
            app.Phone.Do("back");
            app.Phone.WaitFor(s => s.Contains("=== MapPage"));

            screen = app.Phone.Do("link 2 https://www.google.com/maps/dir/?api=1&destination=29.7,-95.3");
            Assert.Contains("Web: https://www.workforce-maps.example/", screen); // the web view did not follow the link
            // The directions link goes to the map app instead, as its destination with Driving
            // mode.
            Assert.Equal(new[] { "29.7,-95.3 Driving" }, Opened(app, "Map"));
        }
    }
}
