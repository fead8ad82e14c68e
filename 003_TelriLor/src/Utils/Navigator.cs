/*
 * Opens driving directions to a coordinate in the navigation app named in the NavigationApp
 * setting. It falls back to the platform map when that fails.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace TelriLor
{
    public class Navigator
    {
        public static async Task Open(double lat, double lon)
        {
            var app = await Settings.Get("NavigationApp", "DEFAULT");
            bool r = false;

            switch (app)
            {
                case "GOOGLE":
                    // Invariant formatting keeps '.' as the decimal separator, giving for example
                    // daddr=51.5,-0.12 even under cultures that use a comma.
                    r = await Launcher.TryOpenAsync(FormattableString.Invariant($"https://maps.google.com/?daddr={lat},{lon}"));
                    break;
                case "WAZE":
                    r = await Launcher.TryOpenAsync(FormattableString.Invariant($"https://www.waze.com/ul?ll={lat}%2C{lon}&navigate=yes&zoom=17"));
                    break;
                case "APPLE":
                    r = await Launcher.TryOpenAsync(FormattableString.Invariant($"https://maps.apple.com/?daddr={lat},{lon}"));
                    break;
            }

            // Reached for DEFAULT or any unrecognised setting, or when the launcher could not open
            // the URL.
            if (!r)
            {
                Location location = new Location(lat, lon);
                var options = new MapLaunchOptions { NavigationMode = NavigationMode.Driving };
                await Map.OpenAsync(location, options);
            }
        }
    }
}
