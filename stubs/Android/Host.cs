// Stand-in hook (no real library has it): Android's side of the stand-in phone (stubs/Phone). The phone boots Android
// on its data folder, launches activities, and reads the posted notifications and logcat.
using System;
using System.Collections.Generic;
using System.IO;

namespace Android.Host
{
    public sealed class PostedNotification
    {
        public PostedNotification(int id, string title, string text) { Id = id; Title = title; Text = text; }
        public int Id { get; }
        public string Title { get; }
        public string Text { get; }
        public override string ToString() => Title + ": " + Text;
    }

    public static class AndroidHost
    {
        static readonly List<PostedNotification> notifications = new List<PostedNotification>();

        public static string DataFolder { get; private set; } = Path.Combine(Path.GetTempPath(), "TelriLor.Phone");

        public static event Action<PostedNotification> NotificationPosted;

        // Call before each launch: the folder that holds the app's files (files/, external/, sdcard/, logcat.txt).
        public static void Boot(string dataFolder)
        {
            DataFolder = Path.GetFullPath(dataFolder);
            lock (notifications) notifications.Clear();
        }

        // Creates the activity, hands it the intent and runs OnCreate and OnStart (call on the UI thread).
        public static App.Activity Launch(Type activityType, Content.Intent intent)
        {
            var activity = (App.Activity)Activator.CreateInstance(activityType);
            activity.Intent = intent;
            activity.Create(null);
            return activity;
        }

        // The notification shade, oldest first (a repost with the same id replaces the earlier one).
        public static IReadOnlyList<PostedNotification> Notifications
        {
            get { lock (notifications) return notifications.ToArray(); }
        }

        internal static void Post(PostedNotification n)
        {
            lock (notifications)
            {
                notifications.RemoveAll(o => o.Id == n.Id);
                notifications.Add(n);
            }
            NotificationPosted?.Invoke(n);
        }

        internal static Java.IO.File Folder(string relative)
        {
            string path = Path.Combine(DataFolder, relative);
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }

        static readonly object logGate = new object();

        // Appends a logcat line (level I, E, ...).
        public static int Logcat(string level, string tag, string msg)
        {
            lock (logGate)
            {
                Directory.CreateDirectory(DataFolder);
                File.AppendAllText(Path.Combine(DataFolder, "logcat.txt"), $"{DateTime.Now:MM-dd HH:mm:ss.fff} {level} {tag}: {msg}{Environment.NewLine}");
            }
            return 0;
        }
    }
}
