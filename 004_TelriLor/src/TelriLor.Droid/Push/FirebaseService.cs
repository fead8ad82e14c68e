/*
 * Handles Firebase Cloud Messaging events on Android. New registration tokens are stored in
 * NotificationService.Token. Incoming messages are ignored unless the Database setting is
 * non-blank and LoggedIn is true; otherwise they become a local notification and an "Update"
 * message to Xamarin.Forms subscribers.
 */
using Android.App;
using Android.Content;
using Firebase.Messaging;
using System;
using System.Linq;
using Android.OS;

namespace TelriLor.Droid.Push
{
    [Service(Name = "TelriLor.FirebaseService", Exported = true)]
    [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class FirebaseService : FirebaseMessagingService
    {
        public override void OnNewToken(string token)
        {
            base.OnNewToken(token);
            Console.WriteLine("NEW_TOKEN", token);
            NotificationService.Token = token;
        }
        public override void OnMessageReceived(RemoteMessage message)
        {
            base.OnMessageReceived(message);

            if (string.IsNullOrWhiteSpace(Settings.Get("Database", "").Result) || !Settings.GetBool("LoggedIn", false).Result) { return; }

            string text = string.Empty;
            string title = "Polaris Notification";
            string icon = "";

            // Notification payloads supply only the body, so the title stays at its default and
            // the icon stays empty.
            if (message.GetNotification() != null)
            {
                text = message.GetNotification().Body;
            }
            else
            {
                // For data-only messages, the first data value is the fallback text; the polaris_
                // keys override the title, text and icon when present.
                text = message.Data.Values.First();
                if (message.Data.ContainsKey("polaris_title")) { title = message.Data["polaris_title"]; }
                if (message.Data.ContainsKey("polaris_text")) { text = message.Data["polaris_text"]; }
                if (message.Data.ContainsKey("polaris_icon")) { icon = message.Data["polaris_icon"]; }
            }

            // Any exception from showing the notification or broadcasting the update is discarded.
            try
            {
                NotificationService.SendLocalNotification(title, text, icon);
                Xamarin.Forms.MessagingCenter.Send(text, "Update");
            }
            catch (Exception)
            {

            }

        }
    }
}
