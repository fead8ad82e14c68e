/*
 * Static front over the platform INotificationService resolved through DependencyService, covering
 * local notifications, channels and the push token. The token is either loaded by the service or
 * read from "persistedinstallation*.json" files next to the app path, whose AuthToken value is
 * passed to the service.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using Xamarin.Forms;

namespace TelriLor
{
    public class Notifications
    {
        public static void LoadToken()
        {
            if (Notifications.Token == null)
            {
                Notifications.Service.LoadToken();
            }
            
        }
        
        public static void ReadTokenFromJSON()
        {
            // Scans the directory containing App.GetPath(""), matching file names
            // case-insensitively. When several files match, each calls SetToken in turn, so the
            // last one read wins.
            var list = Directory.GetFiles(Path.GetDirectoryName(App.GetPath("")), "*.json");
            foreach (var file in list)
            {

                if (Path.GetFileName(file).ToLower().StartsWith("persistedinstallation"))
                {

                    ReadTokenFromJSON(file);
                }
            }
        }

        public static void ReadTokenFromJSON(string file)
        {
            var json = File.ReadAllText(file);
            JObject jsonObj = JObject.Parse(json);

            if (jsonObj[@"AuthToken"] != null)
            {
                var token = (string)jsonObj[@"AuthToken"];
                Notifications.Service.SetToken(token);
            }
        }

        /// <summary>
        /// Resolved again on every access; SendLocal checks it for null, but the other members call
        /// it directly.
        /// </summary>
        public static INotificationService Service => DependencyService.Get<INotificationService>();
        

        public static void SendLocal(string title, string msg)
        {
            if(Service != null)
            Service.NotifyLocal(title, msg);
        }

        public static bool CheckSupport(out string msg)
        {
            msg = "";
            return Service.SupportsNotifications(out msg);
        }

        public static void CreateNotificationChannels()
        {
            Service.CreateNotificationChannel();
        }

        public static string Token => Service.GetToken();

        public static string ServiceName => Service.GetName();
    }
}
