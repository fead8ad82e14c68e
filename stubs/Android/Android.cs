// Stand-in for Xamarin.Android (Mono.Android): the Android types the head (004_TelriLor) uses. The app's files, its
// notifications and its log live in the stand-in phone's data folder (see Host.cs).
using System;
using System.Collections.Generic;
using System.IO;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
    }

    public class Activity : Content.Context
    {
        public Content.Intent Intent { get; internal set; }
        protected virtual void OnCreate(OS.Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        internal void Create(OS.Bundle state) { OnCreate(state); OnStart(); }
    }

    public class Service : Content.Context { }

    public static class Application
    {
        public static Content.Context Context { get; } = new Content.Context();
    }

    public enum NotificationImportance { Default = 3, High = 4 }

    public class NotificationChannel
    {
        /// <summary>
        /// This stub drops the importance argument, while a real Android channel keeps it and uses
        /// it to decide how its notifications interrupt the user.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; }
        internal string Id { get; }
        internal string Name { get; }
    }

    public class Notification
    {
        internal string ChannelId, Title, Text;
        internal int SmallIcon;

        public class Builder
        {
            readonly Notification n = new Notification();
            /// <summary>
            /// This stub ignores the context, which a real builder uses.
            /// </summary>
            public Builder(Content.Context context, string channelId) { n.ChannelId = channelId; }
            public Builder SetContentTitle(string title) { n.Title = title; return this; }
            public Builder SetContentText(string text) { n.Text = text; return this; }
            public Builder SetSmallIcon(int icon) { n.SmallIcon = icon; return this; }
            public Notification Build() => n;
        }
    }

    public class NotificationManager
    {
        static readonly NotificationManager instance = new NotificationManager();
        internal readonly HashSet<string> Channels = new HashSet<string>();

        /// <summary>
        /// Every context gets the same static manager here; real Android returns the system service
        /// of the given context.
        /// </summary>
        public static NotificationManager FromContext(Content.Context context) => instance;

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (Channels) Channels.Add(channel.Id);
        }

        // Android 8+ drops a notification whose channel was never created; one without a small icon is refused.
        public void Notify(int id, Notification notification)
        {
            if (notification.SmallIcon == 0) throw new ArgumentException("Invalid notification (no valid small icon)");
            lock (Channels)
                if (!Channels.Contains(notification.ChannelId)) return;
            Host.AndroidHost.Post(new Host.PostedNotification(id, notification.Title, notification.Text));
        }
    }
}

namespace Android
{
    // the platform's own resources (android.R)
    public static class Resource
    {
        public static class Drawable
        {
            public const int IcDialogInfo = 17301659;
        }
    }
}

namespace Android.Content
{
    public class Context
    {
        public Java.IO.File FilesDir => Host.AndroidHost.Folder("files");
        public Java.IO.File GetExternalFilesDir(string type) => Host.AndroidHost.Folder(Path.Combine("external", "files", type ?? ""));
    }

    public class Intent
    {
        readonly Dictionary<string, string> extras = new Dictionary<string, string>();
        public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
        public string GetStringExtra(string name) => extras.TryGetValue(name, out var v) ? v : null;
    }
}

namespace Android.OS
{
    /// <summary>
    /// This stub's Bundle holds nothing, unlike Android's Bundle, which stores key-value pairs.
    /// </summary>
    public sealed class Bundle { }

    public static class Environment
    {
        public static Java.IO.File ExternalStorageDirectory => Host.AndroidHost.Folder("sdcard");
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        // Rewrites library resource ids after the app's; the head has no resource libraries, so there is nothing to update.
        public static void UpdateIdValues() { }
    }
}

namespace Android.Util
{
    // logcat: kept as logcat.txt in the phone's data folder.
    public static class Log
    {
        public static int Info(string tag, string msg) => Host.AndroidHost.Logcat("I", tag, msg);
        public static int Error(string tag, string msg) => Host.AndroidHost.Logcat("E", tag, msg);
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path) { AbsolutePath = Path.GetFullPath(path); }
        public string AbsolutePath { get; }
    }
}

// Namespaces the Resource designer files import without using a type.
namespace Android.Views { internal static class Placeholder { } }
namespace Android.Widget { internal static class Placeholder { } }
namespace Android.Graphics.Drawables { internal static class Placeholder { } }
