/*
 * Shows a ticket's history page in the embedded web view. SetContent looks up the ticket's origin
 * info and takes its history URL template, using a built-in template when that is empty. It fills
 * the placeholders from the ticket manager's database and the ticket's fields, then loads the URL.
 * Only LocateTicket instances are handled.
 */
using System;
using System.Threading.Tasks;
using PolarisApi.Tickets;
using QuataNex;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HistoryView : ContentView
    {
        public HistoryView ()
        {
            InitializeComponent ();
        }


        public async Task SetContent(ITicket ticket)
        {
            var origin = await Polaris.TicketManager.GetOriginInfo(ticket.Origin);
            // With no origin info the web view is left unchanged.
            if (origin == null) return;

            string url = origin.HistoryURL;

            if (ticket is LocateTicket)
            {
                if (url == "")
                    url = "https://tickets.example/Applications/Locate/View/TicketView/LocateInfo/TicketHistory.aspx?dDB={DB}&dTic={TICKET}&dMem={MEMBER}&Org={ORG}";

                LocateTicket t = (LocateTicket)ticket;
                url = url.Replace("{DB}", Polaris.TicketManager.Database);
                url = url.Replace("{TICKET}", t.Ticket);
                url = url.Replace("{MEMBER}", t.Member);
                url = url.Replace("{ORG}", t.Org);
                url = url.Replace("http://", "https://");

                webView.Source = new UrlWebViewSource { Url = url };
            }
        }
    }
}
