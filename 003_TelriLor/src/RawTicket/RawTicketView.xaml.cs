/*
 * Shows a locate ticket's raw text as an HTML page in the web view, under a header bar with the
 * ticket number and message type, colored from the ticket's legend. The constructor fills it from
 * the current ticket, and SetContent can be called again for another ticket.
 */
namespace TelriLor
{
    using System.Net;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    /// <summary>
    /// Raw ticket view for displaying raw ticket contents.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RawTicketView : ContentView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RawTicketView" /> class.
        /// </summary>
        public RawTicketView()
        {
            this.InitializeComponent();

            // If the current ticket is null or not a locate ticket, the web view stays empty.
            if (Polaris.TicketManager.CurrentTicket is PolarisApi.Tickets.LocateTicket ticket)
            {
                this.SetContent(ticket);
            }
        }

        /// <summary>
        /// Sets the content to be displayed.
        /// </summary>
        /// <param name="ticket">The ticket whose raw contents will be displayed.</param>
        public void SetContent(PolarisApi.Tickets.LocateTicket ticket)
        {
            // Placeholders: {0} is the raw body, {1} the ticket, {2} the message type, {3} the bar
            // color and {4} the text color.
            string rawTemplate = @"<html>
<body style='text-align:center'>
<div style='width: 95%; background-color: {3}; color: {4}; padding: 10px; font-size: 20; display: inline-block; text-align: left'><span>{1}</span><span style='float: right'>{2}</span></div>
<div style='display: inline-block'>
<pre style='text-align: left'>
{0}
</pre>
</div>
</body>
</html>";

            // Defaults used when the ticket has no legend.
            string rawColor = "#008b8b";
            string textColor = "white";

            var legend = Polaris.TicketManager.GetTicketLegend(ticket);
            if (legend != null)
            {
                rawColor = legend.Color;
                textColor = legend.TextColor;
            }

            // Each value is HTML-encoded, so angle brackets or ampersands in ticket text show as
            // text rather than markup.
            rawTemplate = string.Format(
                rawTemplate,
                WebUtility.HtmlEncode(ticket.Raw),
                WebUtility.HtmlEncode(ticket.Ticket.ToUpper().Trim()),
                WebUtility.HtmlEncode(ticket.TypeOfMsg.ToUpper().Trim()),
                WebUtility.HtmlEncode(rawColor),
                WebUtility.HtmlEncode(textColor));

            var source = new HtmlWebViewSource { Html = rawTemplate };
            this.webView.Source = source;
        }
    }
}
