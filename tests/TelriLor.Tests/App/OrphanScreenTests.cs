/*
 * Covers screens that no navigation in the app opens. Show builds each one on the phone's UI
 * thread, pushes it onto the main page's navigation stack, then returns the next screen, so tests
 * can check its text and tap it. AtLogin gives a session already past the permission requests. Two
 * tests run the full setup first: one picks a route from RouteListPage, and one compares
 * TicketManager.GetTickets counts before and after marking one ticket as responded.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Polaris;
using TelriLor.LoginPage.Views;
using TelriLor.Views.Core.SearchViewMultiLineItems1;
using Xamarin.Forms;
using Xunit;
using LoginScreen = TelriLor.LoginPage.LoginPage;

namespace TelriLor.Tests
{
    /// <summary>Jobs 24-25 and the orphans of inventory §2: screens no navigation opens, shown on the phone as a host would
    /// (made on its UI thread and pushed), and the library call TicketManager.GetTickets.</summary>
    [Collection("App")]
    public class OrphanScreenTests
    {
        /// <summary>
        /// The session is not disposed here; each caller owns it through its using declaration.
        /// </summary>
        static AppSession AtLogin()
        {
            var app = new AppSession();
            app.AllowPermissions();
            return app;
        }

        /// <summary>
        /// PushAsync needs a NavigationPage above the main page; the stub navigation throws
        /// InvalidOperationException without one. The wait command then returns the screen that
        /// results.
        /// </summary>
        static string Show(AppSession app, Func<Page> make)
        {
            app.Phone.OnUi(() => { Application.Current.MainPage.Navigation.PushAsync(make()); });
            return app.Phone.Do("wait");
        }

        [Fact]
        public void CrashPageContinueOpensTheLoginPage()
        {
            using var app = AtLogin();
            string screen = Show(app, () => new CrashPage());
            Assert.Contains("=== CrashPage", screen);
            Assert.Contains("Polaris has recently crashed!", screen);
            screen = app.Phone.Do("tap CONTINUE");
            Assert.Contains("=== LoginPage", screen);
            // After CONTINUE the stack must hold exactly one page, the login page, so the crash
            // page was not just covered by it.
            Assert.True(app.Phone.OnUi(() => ((NavigationPage)Application.Current.MainPage).Navigation.NavigationStack.Single() is LoginScreen));
        }

        [Fact]
        public void MainPageShowsItsLabelAndItsMenu()
        {
            using var app = AtLogin();
            string screen = Show(app, () => new MainPage());
            Assert.Contains("=== MainPage: Main ===", screen);
            Assert.Contains("] Test", screen);
            Assert.Contains("[ Logout ]", app.Phone.Do("tap Menu"));
        }

        [Fact]
        public void LoginPageLoadViewShowsTryLoginViewAndBackReturnsToTheLoginView()
        {
            using var app = AtLogin();
            // LoadView replaces the login page's Content; the check runs on the UI thread, where
            // the page is read.
            app.Phone.OnUi(() => ((LoginScreen)app.Phone.CurrentPage).LoadView(ViewType.TryLoginView));
            Assert.True(app.Phone.OnUi(() => ((LoginScreen)app.Phone.CurrentPage).Content is TryLoginView));
            Assert.DoesNotContain("[ LOGIN ]", app.Phone.Do("wait"));
            // The back key undoes the view change, and the login view with its LOGIN button shows
            // again.
            Assert.Contains("[ LOGIN ]", app.Phone.Do("back"));
        }

        [Fact]
        public void PdfTicketViewShowsItsPlaceholder()
        {
            using var app = AtLogin();
            Assert.Contains("] Hello Xamarin.Forms!", Show(app, () => new ContentPage { Content = new PdfTicketView() }));
        }

        [Fact]
        public void SearchViewMultiLineItemsFiltersTheListAsTyped()
        {
            using var app = AtLogin();
            string screen = Show(app, () => new SearchViewMultiLineItems1());
            Assert.Contains("ListView With AutoComplete ===", screen);
            // Counts the list rows before any filter: there are 20.
            Assert.Equal(20, Regex.Matches(screen, @"\] Data Item \d+\r?\n").Count);
            screen = app.Phone.Do("type 1 item 1");
            var items = Regex.Matches(screen, @"\] Data Item (\d+)\r?\n").Select(m => m.Groups[1].Value).ToList();
            // Expects the rows whose numbers contain 1: item 1 and items 10 to 19
            // (Enumerable.Range(10, 10)), so 11 rows in this order.
            Assert.Equal(new[] { "1" }.Concat(Enumerable.Range(10, 10).Select(i => i.ToString())), items);
        }

        [Fact]
        public void RouteListPageListsTheServersRoutesAfterAllRoutesAndReturnsTheTappedOne()
        {
            using var app = new AppSession();
            app.ToTicketList("alice", "alice123");
            Task<string> chosen = null;
            // The response task is taken before the page is pushed, so it can only complete
            // through a tap on a row.
            Show(app, () => { var p = new RouteListPage(); chosen = p.WaitForResponse(); return p; });
            string screen = app.Phone.WaitFor(s => s.Contains("Row: R3"));
            Assert.Contains("Please select a route", screen);
            // The optional "  (#...)" part after a row's text is dropped, so only the route names
            // are compared, in screen order with ALL ROUTES first.
            Assert.Equal(new[] { "ALL ROUTES", "R1", "R2", "R3" }, Regex.Matches(screen, @"\] Row: (.+?)(  \(#\w+\))?\r?\n").Select(m => m.Groups[1].Value));
            app.Phone.Do("tap R2");
            Assert.True(chosen.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal("R2", chosen.Result);
        }

        [Fact]
        public void EnableLocationExitQuitsTheApp()
        {
            using var app = AtLogin();
            string screen = Show(app, () => new EnableLocation());
            Assert.Contains("Location Services Required", screen);
            Assert.Contains("[ RETRY ]", screen);
            app.Phone.Do("tap EXIT");
            // EXIT must stop the phone, and Crash stays null, which marks it as a quit and not a
            // failure.
            Assert.False(app.Phone.Running);
            Assert.Null(app.Phone.Crash);
        }

        [Fact]
        public void GetTicketsReturnsEveryDownloadedTicketRespondedOnesIncluded()
        {
            using var app = new AppSession();
            app.ToTicketList("alice", "alice123");
            // Some entries may be null, hence first non-null and the t?. checks below. Marking one
            // ticket as responded must keep it in GetTickets and in the total, and drop it only
            // from the open-tickets filter, so the filtered count is one less.
            var all = TicketManager.GetTickets().Result;
            var first = all.First(t => t != null);
            TicketManager.SetTicketAsResponded(first.Origin, first.ID).Wait();

            var after = TicketManager.GetTickets().Result;
            Assert.Equal(all.Count, after.Count);
            Assert.Contains(after, t => t?.ID == first.ID && t.Origin == first.Origin);
            Assert.Equal(all.Count, new TicketManager().GetTicketTotal().Result);
            var open = TicketManager.GetTickets(new FilterOpenTickets()).Result;
            Assert.Equal(all.Count - 1, open.Count);
            Assert.DoesNotContain(open, t => t?.ID == first.ID && t.Origin == first.Origin);
        }
    }
}
