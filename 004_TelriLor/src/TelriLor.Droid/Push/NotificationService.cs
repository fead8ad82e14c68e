/*
 * Posts local Android notifications on a single "polaris" channel and keeps the push token in
 * Preferences. The Dependency attribute registers the class with the Xamarin.Forms
 * DependencyService. The channel is created again before every post, so posting works even if
 * CreateNotificationChannel was never called, and each post gets a new id.
 */
using Android.App;
using Xamarin.Essentials;

[assembly: Xamarin.Forms.Dependency(typeof(TelriLor.Droid.Push.NotificationService))]
namespace TelriLor.Droid.Push
{
    public class NotificationService : INotificationService
    {
        const string ChannelId = "polaris";
        /// <summary>
        /// Ids start at 1 and rise for the life of the process, so a new notification never
        /// replaces an earlier one.
        /// </summary>
        static int lastId;

        // the token Firebase gave (FirebaseService.OnNewToken); Firebase gives it once, so it is kept
        public static string Token
        {
            // Gives null until a token has been stored.
            get { return Preferences.Get("FirebaseToken", null); }
            set { Preferences.Set("FirebaseToken", value); }
        }

        static NotificationManager Manager => NotificationManager.FromContext(Android.App.Application.Context);

        public static void SendLocalNotification(string title, string text, string icon)
        {
            // Creating a channel that already exists leaves a single channel with that id, so
            // repeating this on every post is harmless.
            Manager.CreateNotificationChannel(new NotificationChannel(ChannelId, "Polaris", NotificationImportance.Default));
            // Android requires a small icon, so the platform's info icon is always set.
            var notification = new Notification.Builder(Android.App.Application.Context, ChannelId)
                .SetContentTitle(title)
                .SetContentText(text)
                .SetSmallIcon(global::Android.Resource.Drawable.IcDialogInfo)
                .Build();
            Manager.Notify(++lastId, notification);
        }

        public void CreateNotificationChannel()
        {
            Manager.CreateNotificationChannel(new NotificationChannel(ChannelId, "Polaris", NotificationImportance.Default));
        }

        /// <summary>
        /// Always reports support with an empty message, without checking the device.
        /// </summary>
        public bool SupportsNotifications(out string msg)
        {
            msg = "";
            return true;
        }

        public void NotifyLocal(string title, string body)
        {
            SendLocalNotification(title, body, "");
        }

        public string GetToken()
        {
            return Token;
        }

        /// <summary>
        /// Returns the same stored value as GetToken.
        /// </summary>
        public string LoadToken()
        {
            return Token;
        }

        public void SetToken(string token)
        {
            Token = token;
        }

        /// <summary>
        /// The push provider's name: Firebase Cloud Messaging.
        /// </summary>
        public string GetName()
        {
            return "FCM";
        }
    }
}
