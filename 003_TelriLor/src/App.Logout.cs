/*
 * Logs the user out locally by clearing the logged-in flag and showing the login page, then
 * reports the logout to the server in the background.
 */
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using QuataNex;
using TelriLor.LoginPage;
using System;
using System.Net.Http;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor
{
    public partial class App : Application
    {
        public static async Task SendLogout()
        {
            var installId = await AppCenter.GetInstallIdAsync();
            var platform = GetPlatform();
            var username =  await Settings.Get("Username", "");
            // A missing App Center install ID is sent as an empty string.
            await new LoginController().Logout(installId.HasValue ? installId.Value.ToString() : "", username, platform, "LOCATE");
        }

        public static void Logout()
        {
            Settings.Set("LoggedIn", false);
            SwitchPage(new LoginPage.LoginPage());
            // The server report runs after the page switch, so the UI never waits on the network.
            Task.Run(async () =>
            {
                await SendLogout();
            });
        }
    }
}
