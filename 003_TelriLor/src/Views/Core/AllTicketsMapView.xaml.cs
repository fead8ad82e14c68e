/*
 * Shows a web-based ticket map in an embedded web view and turns what the page sends back into
 * native actions. The constructor starts Load, which gathers the device location, the user's
 * database and the ticket manager's routes, then calls LoadMap on the main thread to build the map
 * address and point the view at it. The page reaches the app two ways: JSON messages through the
 * registered action, and navigations that are intercepted, either directions links or the custom
 * ticket scheme. Each path ends by opening the native navigator or switching to a loaded ticket
 * page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.Xaml;

namespace TelriLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AllTicketsMapView : ContentView
    {
        /// <summary>
        /// Address last given to the web view by LoadMap; it stays empty until Load has finished.
        /// </summary>
        public string originalURL = "";
        /// <summary>
        /// Time of the last accepted "ticket" message, used to drop repeats; starting at MinValue
        /// lets the first tap through.
        /// </summary>
        private DateTime lastPress = DateTime.MinValue;

        public AllTicketsMapView()
        {
            InitializeComponent();
            // Lets the page mix secure and insecure content on Android.
            webView.On<Android>().SetMixedContentMode(MixedContentHandling.AlwaysAllow);

            // On iOS Load is started from the calling thread, and elsewhere on the thread pool.
            // Either way the constructor returns before the map address is set.
            if (Device.RuntimePlatform == "iOS")
            {
                new Action(async () => await Load()).Invoke();
            }
            else
            {
                Task.Run(async () => await Load());
            }

            // Messages are JSON objects with a "type" and a "data" object. "navigation" carries
            // latitude and longitude strings, and "ticket" carries origin and id. Parse or load
            // failures are passed to App.TrackError and not rethrown.
            webView.RegisterAction(async data =>
            {
                try
                {
                    JObject json = JObject.Parse(data);
                    if (json != null)
                    {
                        string actionType = json.Value<string>("type");
                        if (actionType == "navigation")
                        {
                            JToken target = json["data"];
                            if (target != null)
                            {
                                string latitudeText = target.Value<string>("latitude");
                                string longitudeText = target.Value<string>("longitude");
                                double latitude = 0;
                                double longitude = 0;
                                // The navigator opens only when both coordinates parse; otherwise
                                // the message is ignored.
                                if (double.TryParse(latitudeText, out latitude) && double.TryParse(longitudeText, out longitude))
                                {
                                    await Navigator.Open(latitude, longitude);
                                }
                            }
                        }
                        if (actionType == "ticket")
                        {
                            try
                            {
                                // Debounce: a second tap 0.4 s after the first is dropped, and one
                                // 1.2 s later is handled.
                                if ((DateTime.Now - lastPress).TotalSeconds < 1)
                                {
                                    return;
                                }
                                lastPress = DateTime.Now;

                                JToken ticket = json["data"];
                                if (ticket != null)
                                {
                                    string origin = ticket.Value<string>("origin");
                                    int id = ticket.Value<int>("id");
                                    if (origin != "" && id >= 0)
                                    {
                                        TicketPage page = new TicketPage();
                                        // LoadTicket prepares the page content before
                                        // App.SwitchPage shows it.
                                        App.SwitchPage(await page.LoadTicket(origin, id));
                                    }
                                }
                                return;
                            }
                            catch (Exception ex)
                            {
                                App.TrackError(ex, null);
                                return;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.TrackError(ex, null);
                }
            });

            // Cancels the navigations the app handles natively and lets every other address load
            // in the view.
            webView.Navigating += async (sender, e) =>
            {
                string origin = "";
                int id = -1;

                if (e.Url.StartsWith("https://maps.google.com/maps?daddr=") || e.Url.StartsWith("https://www.google.com/maps/dir/?api=1&destination="))
                {
                    e.Cancel = true;
                    // Both prefixes are removed so the remainder reads "lat,lon". For example
                    // "...destination=45.5, -73.6" gives 45.5 and -73.6 after trimming, and any
                    // parts after the second comma are ignored.
                    string[] coordinates = e.Url.Replace("https://maps.google.com/maps?daddr=", "").Replace("https://www.google.com/maps/dir/?api=1&destination=", "").Split(',');
                    if (coordinates.Length > 1)
                    {
                        string latitudeText = coordinates[0].Trim();
                        string longitudeText = coordinates[1].Trim();
                        double latitude = 0;
                        double longitude = 0;
                        if (double.TryParse(latitudeText, out latitude) && double.TryParse(longitudeText, out longitude))
                        {
                            await Navigator.Open(latitude, longitude);
                        }
                    }
                }

                if (e.Url.StartsWith("polaris://"))
                {
                    e.Cancel = true;
                    string request = e.Url.Replace("polaris://", "");
                    if (request.StartsWith("ticket"))
                    {
                        request = request.Replace("ticket?", "");
                        foreach (string parameter in request.Split('&'))
                        {
                            string[] pair = parameter.Split('=');
                            if (pair.Length > 1)
                            {
                                if (pair[0].ToLower() == "origin")
                                {
                                    origin = pair[1] ?? "locate";
                                }
                                if (pair[0].ToLower() == "id")
                                {
                                    int.TryParse(pair[1], out id);
                                }
                            }
                        }
                    }
                    // id starts at -1, so a link with no id parameter opens nothing.
                    if (origin != "" && id >= 0)
                    {
                        App.SwitchPage(await new TicketPage().LoadTicket(origin, id));
                    }
                }
            };
        }

        public void LoadMap(string db, string routes, double lat, double lon)
        {
            // The route string gets a leading '&' only when it is not empty, so an empty route
            // list adds no stray separator.
            string url = string.Format("https://www.workforce-maps.example/Workforce/Applications/Common/GIS/MobileMapV4.aspx?db={0}&origin=Locate{1}&count=25&Latitude={2}&Longitude={3}&facility=true", db, routes != "" ? "&" + routes : "", lat, lon);
            string androidUrl = url;
            originalURL = Device.OnPlatform(url, androidUrl, url);
            webView.Uri = originalURL;
            // On Android, Source is also set directly.
            if (Device.RuntimePlatform == "Android")
            {
                webView.Source = new UrlWebViewSource { Url = originalURL };
            }
        }

        /// <summary>
        /// Gathers the inputs for LoadMap. A missing location falls back to 0,0, and any failure is
        /// only tracked, which leaves the map unloaded.
        /// </summary>
        public async Task Load()
        {
            try
            {
                var location = await LocationManager.GetLocation();
                string db = await Settings.GetUserDatabase();

                List<string> routeParameters = new List<string>();
                int index = 1;
                // Blank routes are skipped and only kept routes are numbered. For example, routes
                // "A", "", "B" become Route1=A&Route2=B.
                foreach (string route in Polaris.TicketManager.Routes)
                {
                    if (!string.IsNullOrWhiteSpace(route))
                    {
                        routeParameters.Add(string.Format("Route{0}={1}", index, route));
                        index++;
                    }
                }
                string routes = string.Join("&", routeParameters);

                double lat = 0;
                double lon = 0;
                if (location != null)
                {
                    lat = location.Latitude;
                    lon = location.Longitude;
                }

                // LoadMap touches the web view, so it is posted to the main thread.
                Device.BeginInvokeOnMainThread(() => LoadMap(db, routes, lat, lon));
            }
            catch (Exception ex)
            {
                App.TrackError(ex, null);
            }
        }
    }
}
