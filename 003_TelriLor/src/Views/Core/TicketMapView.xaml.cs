/*
 * Hosts a WebView that shows a ticket map page and turns navigation requests from that page into
 * calls to Navigator.Open with a latitude and longitude. Requests arrive two ways: as JSON
 * messages through the registered action, or as page navigations to Google Maps direction links,
 * which are cancelled and parsed. SetContent fills the map URL template with the user database,
 * the origin and the ticket ID. It changes the page only for locate tickets.
 */
using Newtonsoft.Json.Linq;
using PolarisApi.Tickets;

using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;

namespace TelriLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TicketMapView : ContentView
    {
        public TicketMapView()
        {
            InitializeComponent();

            // On Android, lets the page load http resources while it is itself served over https.
            Xamarin.Forms.PlatformConfiguration.AndroidSpecific.WebView.SetMixedContentMode(webView.On<Xamarin.Forms.PlatformConfiguration.Android>(), MixedContentHandling.AlwaysAllow);

            // Expects a JSON message whose "type" is "navigation" and whose "data" holds
            // "latitude" and "longitude" as strings. Navigation opens only when both parse as
            // doubles.
            webView.RegisterAction(async data =>
            {
                var json = JObject.Parse(data);
                if (json != null && json.Value<string>("type") == "navigation")
                {
                    var result = json["data"];
                    if(result != null)
                    {
                        var lat = result.Value<string>("latitude");
                        var lng = result.Value<string>("longitude");

                        double dlat = 0;
                        double dlng = 0;

                        if(double.TryParse(lat, out dlat) && double.TryParse(lng, out dlng))
                        {
                            await Navigator.Open(dlat, dlng);
                        }
                    }
                }
            });

            webView.Navigating += async (o, e) =>
            {
                // Cancelling stops the WebView from loading the maps page itself. The coordinates
                // are handed to Navigator instead.
                if (e.Url.StartsWith("https://maps.google.com/maps?daddr=") || e.Url.StartsWith("https://www.google.com/maps/dir/?api=1&destination="))
                {
                    e.Cancel = true;

                    // Strips whichever prefix is present, then splits on the comma. For example
                    // "12.5, -3.25" gives "12.5" and "-3.25" after trimming, and a value without a
                    // comma is ignored.
                    var strloc = e.Url.Replace("https://maps.google.com/maps?daddr=", "").Replace("https://www.google.com/maps/dir/?api=1&destination=", "");
                    string[] spliter = strloc.Split(',');
                    if(spliter.Length > 1)
                    {
                        var lat = spliter[0].Trim();
                        var lng = spliter[1].Trim();
                        double dlat = 0;
                        double dlng = 0;

                        if (double.TryParse(lat, out dlat) && double.TryParse(lng, out dlng))
                        {
                            await Navigator.Open(dlat, dlng);
                        }
                    }                    
                }

                if(e.Url.StartsWith("polaris://"))
                {
                    e.Cancel = true;
                }
            };
        }

        /// <summary>
        /// Only LocateTicket instances change the web view; any other ticket leaves the current
        /// page as it is.
        /// </summary>
        public async Task SetContent(ITicket ticket)
        {
            var db = await Settings.GetUserDatabase();

            string url = "";
            if (ticket is LocateTicket)
            {
                // url is always empty at this point, so the template is always used.
                if(url == "")
                {
                    url = "https://www.ticketmaps.example/Workforce/Applications/Common/GIS/MobileMapV4.aspx?db={DB}&origin={ORIGIN}&ticket={TICKET}";
                }
                var t = ticket as LocateTicket;

                url = url.Replace("{DB}", db);
                url = url.Replace("{ORIGIN}", "Locate");
                url = url.Replace("{TICKET}", ""+t.ID);
                // Any http in the finished URL is rewritten to https before it is assigned.
                url = url.Replace("http://", "https://");
                webView.Uri = url;
            }
        }
    }
}
