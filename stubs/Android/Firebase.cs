// Stand-in for Xamarin.Firebase.Messaging: the service base class and the message the head's FirebaseService receives.
// The stand-in phone creates the service and delivers tokens and messages to it, as Google Play services would.
using System.Collections.Generic;

namespace Firebase.Messaging
{
    public class FirebaseMessagingService : Android.App.Service
    {
        public virtual void OnNewToken(string token) { }
        public virtual void OnMessageReceived(RemoteMessage message) { }
    }

    public class RemoteMessage
    {
        readonly Notification notification;

        // A data message (notificationBody null) or a notification message.
        public RemoteMessage(IDictionary<string, string> data, string notificationBody)
        {
            Data = data;
            notification = notificationBody == null ? null : new Notification(notificationBody);
        }

        public IDictionary<string, string> Data { get; }
        public Notification GetNotification() => notification;

        /// <summary>
        /// Only the body is kept; Firebase's notification also carries a title.
        /// </summary>
        public class Notification
        {
            internal Notification(string body) { Body = body; }
            public string Body { get; }
        }
    }
}
