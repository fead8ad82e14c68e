// Stand-in for the handset and Android itself: launches the app's MainLauncher activity the way Android does, owns the
// UI thread and the app's timers, keeps the phone's state in its data folder between launches, shows the screen as text
// and carries out what the user does (see Do). Only one phone runs at a time: the app keeps static state.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Host;
using Firebase.Messaging;
using Telerik.XamarinForms.Host;
using Telerik.XamarinForms.Input;
using Xamarin.Essentials.Host;
using Xamarin.Forms;
using Xamarin.Forms.Host;
using Switch = Xamarin.Forms.Switch;

namespace Handset
{
    /// <summary>A command the phone cannot carry out (unknown command, no such element, nothing to answer...).</summary>
    public class PhoneException : Exception
    {
        public PhoneException(string message) : base(message) { }
    }

    public sealed class Phone : IDisposable
    {
        public const string ServerExtra = "server";
        const string MessagingEvent = "com.google.firebase.MESSAGING_EVENT";

        static Phone current;
        static int httpInFlight;
        static ActivityListener httpListener;
        static TextWriter screenOut;

        readonly UiThread ui;
        readonly List<(string Group, TaskCompletionSource<bool> Answer)> permissionRequests = new List<(string, TaskCompletionSource<bool>)>();
        FirebaseMessagingService firebase;
        string appName = "The app";
        bool closed;

        Phone(string dataFolder)
        {
            DataFolder = Path.GetFullPath(dataFolder);
            ui = new UiThread(OnCrash);
        }

        public string DataFolder { get; }
        /// <summary>The unhandled exception that ended the run, if any.</summary>
        public Exception Crash { get; private set; }
        public bool Running => !ui.Stopped;
        /// <summary>Raised (on the thread that failed) when an unhandled exception ends the app.</summary>
        public event Action<Exception> Crashed;

        public IReadOnlyList<PostedNotification> Notifications => AndroidHost.Notifications;
        /// <summary>What the device services recorded: TrackError, TrackEvent, CrashReport, Launcher, Map.</summary>
        public IReadOnlyList<PhoneRecord> Records => PhoneState.Records;

        /// <summary>Starts the app as Android does: the activity marked MainLauncher gets an intent whose "server" extra is
        /// the server address(es), comma-separated. The data folder keeps the phone's state between launches.</summary>
        public static Phone Launch(string dataFolder, string servers)
        {
            current?.Quit();
            var phone = current = new Phone(dataFolder);
            phone.Start(servers);
            return phone;
        }

        void Start(string servers)
        {
            if (httpListener == null)
            {
                httpListener = new ActivityListener
                {
                    ShouldListenTo = s => s.Name == "System.Net.Http",
                    Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.PropagationData,
                    ActivityStarted = a => Interlocked.Increment(ref httpInFlight),
                    ActivityStopped = a => Interlocked.Decrement(ref httpInFlight),
                };
                ActivitySource.AddActivityListener(httpListener);
                AppDomain.CurrentDomain.UnhandledException += (s, e) => current?.OnCrash(e.ExceptionObject as Exception);
                FormsHost.QuitRequested += app => current?.Close(); // Application.Quit() finishes the activity
                screenOut = Console.Out;
                Console.SetOut(new LogcatWriter()); // Android sends the app's stdout to logcat
            }
            FormsHost.Reset();
            PhoneState.Boot(DataFolder);
            AndroidHost.Boot(DataFolder);
            PhoneState.PermissionRequest = AskPermission;
            FormsHost.Dispatcher = work => ui.Post(work);
            FormsHost.IsMainThread = () => ui.IsCurrent;

            var droid = Assembly.Load("TelriLor.Droid").GetTypes();
            var activity = droid.Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            appName = activity.GetCustomAttribute<ActivityAttribute>().Label ?? appName;
            var service = droid.Single(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(MessagingEvent)));
            var intent = new Intent();
            if (!string.IsNullOrWhiteSpace(servers))
                intent.PutExtra(ServerExtra, servers);
            try { ui.Invoke(() => AndroidHost.Launch(activity, intent), true); }
            catch (Exception) when (Crash != null) { return; }
            firebase = (FirebaseMessagingService)Activator.CreateInstance(service);
            // Firebase hands the app a token on its first start on this phone
            if (!File.Exists(TokenFile))
                PushToken("fcm-" + Guid.NewGuid().ToString("N"));
        }

        string TokenFile => Path.Combine(DataFolder, "firebase-token.txt");

        /// <summary>Ends the app (as Android kills its process): the UI thread stops and what the app posts to it is dropped.</summary>
        public void Quit()
        {
            // Only the UI thread stops and the dispatcher is emptied. The app's static fields stay
            // in this process across a later Launch, which resets FormsHost and reboots the phone
            // state but not them. When Android kills the process, all of that state goes.
            ui.Stop();
            if (current != this) return;
            current = null;
            FormsHost.Dispatcher = work => { };
            PhoneState.PermissionRequest = null;
        }

        public void Dispose() => Quit();

        void Close()
        {
            closed = true;
            Quit();
        }

        void OnCrash(Exception ex)
        {
            if (ex == null || Crash != null || closed) return;
            Crash = ex;
            PhoneState.RecordCrash(ex);
            ui.Stop();
            Crashed?.Invoke(ex);
        }

        Task<bool> AskPermission(string group)
        {
            var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (permissionRequests) permissionRequests.Add((group, answer));
            return answer.Task;
        }

        // --- reading the screen ---

        /// <summary>Runs f on the UI thread (e.g. to look at pages and view models) and returns its result.</summary>
        public T OnUi<T>(Func<T> f) => ui.Invoke(f, false);
        public void OnUi(Action a) => ui.Invoke(() => { a(); return 0; }, false);

        /// <summary>The page the user sees.</summary>
        public Page CurrentPage => OnUi(() => FormsHost.CurrentPage);

        /// <summary>The screen as text: page, toolbar, numbered elements, then an open alert, a permission request,
        /// notifications and the latest records (external apps opened, AppCenter).</summary>
        public string Screen()
        {
            var sb = new StringBuilder();
            if (!Running)
                sb.AppendLine(Crash != null ? $"*** {appName} has stopped: {Crash.GetType().Name}: {Crash.Message}" : $"({appName} is not running)");
            else
            {
                try { sb.Append(OnUi(() => Display.Read()).Text); }
                catch (TimeoutException ex) { sb.AppendLine("(" + ex.Message + ")"); }
                catch (InvalidOperationException) when (!Running) { return Screen(); }
                HostAlert alert;
                lock (FormsHost.Alerts) alert = FormsHost.Alerts.FirstOrDefault();
                if (alert != null)
                    sb.AppendLine($"ALERT {alert.Title}: {alert.Message}  " + (alert.Accept != null ? $"[{alert.Accept}] " : "") + $"[{alert.Cancel}]");
                string group;
                lock (permissionRequests) group = permissionRequests.Select(p => p.Group).FirstOrDefault();
                if (group != null)
                    sb.AppendLine($"PERMISSION Allow {appName} to use {group}?  [allow] [deny]");
            }
            foreach (var n in Notifications)
                sb.AppendLine("NOTIFICATION " + n);
            foreach (var r in Records.Skip(Math.Max(0, Records.Count - 5)))
                sb.AppendLine((r.Kind == "Launcher" || r.Kind == "Map" ? "OPENED " : "RECORDED ") + r.ToString().Split('\n')[0].TrimEnd());
            return sb.ToString();
        }

        /// <summary>Waits until the app is idle: nothing to do on its UI thread, no worker thread running its code, no HTTP
        /// request under way, no busy indicator showing (unless it waits for the user), and the screen the same for a moment;
        /// or, failing that, the screen the same for 3 seconds with the UI thread and the network quiet.</summary>
        public bool WaitIdle(TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            var unchangedSince = DateTime.UtcNow;
            string last = null;
            int stable = 0;
            while (Running && DateTime.UtcNow < until)
            {
                bool quiet = ui.Idle && Volatile.Read(ref httpInFlight) <= 0;
                string now = Screen();
                if (now != last) unchangedSince = DateTime.UtcNow;
                bool idle = quiet && UiThread.AppWorkers == 0 && ThreadPool.PendingWorkItemCount == 0
                    && (!now.Contains("    (busy)") || now.Contains("\nALERT ") || now.Contains("\nPERMISSION "));
                stable = idle && now == last ? stable + 1 : 0;
                if (stable >= 3 || quiet && DateTime.UtcNow - unchangedSince > TimeSpan.FromSeconds(3)) return true;
                last = now;
                Thread.Sleep(50);
            }
            return !Running;
        }

        /// <summary>Waits until the screen text meets the condition; returns that screen, or throws TimeoutException.</summary>
        public string WaitFor(Func<string, bool> condition, TimeSpan? timeout = null)
        {
            var until = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(30));
            while (true)
            {
                string s = Screen();
                if (condition(s)) return s;
                if (!Running || DateTime.UtcNow > until)
                    throw new TimeoutException("The screen did not show what was waited for:\n" + s);
                Thread.Sleep(40);
            }
        }

        // --- what the user does ---

        /// <summary>Carries out one command (see Help), waits until the app is idle and returns the screen, preceded by a
        /// note when the command has one.</summary>
        public string Do(string command)
        {
            string note = null;
            try { note = Run(command.Trim()); }
            catch (Exception) when (Crash != null) { }
            WaitIdle(TimeSpan.FromSeconds(30));
            return (note == null ? "" : note + Environment.NewLine) + Screen();
        }

        public const string Help =
@"tap N|TEXT            tap an element, toolbar item or list row (an entry: focus it)
type N|NAME TEXT      type into an entry (replaces its text)
choose N ITEM         choose an item in a picker
toggle N              flip a switch
back                  the Android back key
answer yes|no|BUTTON  answer the open alert
allow | deny          answer the permission request
gps LAT LON | gps off set or clear the phone's position
gallery add [FILE]    put an image (FILE, or a blank one) into the gallery
push token T          Firebase gives the app a new token
push message K=V ...  a Firebase data message (values may contain spaces)
push notification TEXT  a Firebase notification message
script N JSON         the web page in web view N sends JSON to the app
link N URL            the user follows a link to URL in web view N
swipe left|right      turn the page of the paged list (left = next)
timer                 the app's timers fire (the 3-minute cycle)
wait                  wait until the app is idle
quit";

        string Run(string command)
        {
            if (!Running) throw new PhoneException($"{appName} is not running.");
            string[] w = command.Split((char[])null, 3, StringSplitOptions.RemoveEmptyEntries);
            string verb = w.Length > 0 ? w[0].ToLowerInvariant() : "";
            string Arg(int i) => w.Length > i ? w[i] : throw new PhoneException("Usage:\n" + Help);
            switch (verb)
            {
                case "tap": return OnScreen(string.Join(" ", w.Skip(1)), Tap);
                case "type": return OnScreen(Arg(1), t => SetText(t, w.Length > 2 ? w[2] : ""));
                case "choose": return OnScreen(Arg(1), t => Choose(t, Arg(2)));
                case "toggle": return OnScreen(Arg(1), t => Need<Switch>(t).IsToggled = !((Switch)t.Element).IsToggled);
                case "back":
                    var popped = ui.Invoke(() => FormsHost.SendBackButtonPressed(), true);
                    // If the app has not said within 10 seconds whether it handled the back key,
                    // the command returns and leaves the app open. Android does not wait like
                    // this: an unhandled back key finishes the activity.
                    try { if (!popped.Wait(10000) || popped.Result) return null; }
                    catch (AggregateException ex) { OnCrash(ex.InnerException); return null; }
                    Close();
                    return $"{appName} was closed.";
                case "answer": return Answer(string.Join(" ", w.Skip(1)));
                case "allow": case "deny": return Permission(verb == "allow");
                case "gps":
                    if (Arg(1).ToLowerInvariant() == "off") { PhoneState.ClearPosition(); return "Location off."; }
                    string[] ll = string.Join(" ", w.Skip(1)).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    PhoneState.SetPosition(double.Parse(ll[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(ll[1], System.Globalization.CultureInfo.InvariantCulture));
                    return "Location " + ll[0] + ", " + ll[1];
                case "gallery": return "Gallery: " + AddToGallery(w.Length > 2 ? w[2] : null);
                case "push": return Push(Arg(1).ToLowerInvariant(), w.Length > 2 ? w[2] : "");
                case "script":
                    string[] s = (Arg(1) + " " + Arg(2)).Split((char[])null, 2);
                    return OnScreen(s[0], t =>
                    {
                        var invoke = t.Element.GetType().GetMethod("InvokeAction", new[] { typeof(string) }) ?? throw new PhoneException("That is not a web page that talks to the app.");
                        Task.Run(() => Background(() => invoke.Invoke(t.Element, new object[] { s[1] })));
                    });
                case "link":
                    string[] l = (Arg(1) + " " + Arg(2)).Split((char[])null, 2);
                    return OnScreen(l[0], t => Navigate(Need<WebView>(t), l[1].Trim()));
                case "timer":
                    List<HostTimer> timers;
                    lock (FormsHost.Timers) timers = FormsHost.Timers.ToList();
                    // Each registered timer fires once, right away, on the UI thread, whatever its
                    // interval. On Android a Forms timer fires only when its interval has passed.
                    ui.Invoke(() => { foreach (var t in timers) t.Fire(); return 0; }, true);
                    return timers.Count + " timer(s) fired.";
                case "swipe":
                    int step = Arg(1).ToLowerInvariant() == "left" ? 1 : -1;
                    string none = ui.Invoke(() =>
                    {
                        var c = Display.Carousel(FormsHost.CurrentPage);
                        if (c == null) return "There is nothing to swipe.";
                        int p = c.Position + step, count = c.ItemsSource?.Cast<object>().Count() ?? 0;
                        if (p >= 0 && p < count) c.Position = p;
                        return null;
                    }, true);
                    if (none != null) throw new PhoneException(none);
                    return null;
                case "wait": return null;
                case "help": return Help;
                default: throw new PhoneException($"Unknown command '{verb}'. Commands:\n" + Help);
            }
        }

        // Finds the target on the current screen and acts on it, on the UI thread.
        string OnScreen(string which, Action<Target> act)
        {
            if (which.Length == 0) throw new PhoneException("Which element? Give its number or text.");
            string error = null;
            ui.Invoke(() =>
            {
                var targets = Display.Read().Targets;
                Target t = int.TryParse(which, out int n) ? targets.FirstOrDefault(x => x.Number == n)
                    : targets.FirstOrDefault(x => string.Equals(x.Text?.Trim(), which, StringComparison.OrdinalIgnoreCase) && !(x.Element is Label))
                      ?? targets.FirstOrDefault(x => string.Equals(x.Name, which, StringComparison.OrdinalIgnoreCase))
                      ?? targets.FirstOrDefault(x => x.Text != null && x.Text.IndexOf(which, StringComparison.OrdinalIgnoreCase) >= 0 && !(x.Element is Label));
                if (t == null) { error = $"There is no '{which}' on the screen."; return 0; }
                if (t.Element is VisualElement v && !v.IsEnabled) { error = $"[{t.Number}] is disabled."; return 0; }
                try { act(t); }
                catch (PhoneException ex) { error = ex.Message; }
                return 0;
            }, true);
            if (error != null) throw new PhoneException(error);
            return null;
        }

        static T Need<T>(Target t) where T : class => t.Element as T ?? throw new PhoneException($"[{t.Number}] is not a {typeof(T).Name}.");

        static void Tap(Target t)
        {
            switch (t.Element)
            {
                case ToolbarItem item: FormsHost.Activate(item); return;
                case ListView list when t.List != null: FormsHost.TapItem(list, t.Item); return;
                case Button b: b.SendClicked(); return;
                case Switch sw: sw.IsToggled = !sw.IsToggled; return;
                case RadAutoCompleteView auto when t.Item != null: ControlsHost.ChooseSuggestion(auto, t.Item); return;
                case Entry entry: FormsHost.SendFocus(entry); return;   // a tap focuses an entry, as on Android
            }
            if (!ControlsHost.Tap(t.Element))
                throw new PhoneException($"Nothing happens when [{t.Number}] is tapped.");
        }

        static void SetText(Target t, string text)
        {
            var p = t.Element.GetType().GetProperties().FirstOrDefault(x => x.Name == "Text" && x.PropertyType == typeof(string) && x.CanWrite);
            if (p == null || t.Element is Label || t.Element is Button) throw new PhoneException($"[{t.Number}] does not take typing.");
            p.SetValue(t.Element, text);
        }

        static void Choose(Target t, string item)
        {
            var picker = Need<Picker>(t);
            var items = Display.PickerItems(picker);
            int i = items.FindIndex(x => string.Equals(x, item.Trim(), StringComparison.OrdinalIgnoreCase));
            if (i < 0) throw new PhoneException($"'{item}' is not one of: {string.Join(", ", items)}");
            picker.SelectedIndex = i;
        }

        static void Navigate(WebView web, string url)
        {
            var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url);
            web.SendNavigating(args);
            if (!args.Cancel)
                web.Source = new UrlWebViewSource { Url = url };
        }

        string Answer(string answer)
        {
            HostAlert alert;
            lock (FormsHost.Alerts) alert = FormsHost.Alerts.FirstOrDefault();
            if (alert == null) throw new PhoneException("There is no alert to answer.");
            string a = answer.Trim();
            bool accept = alert.Accept != null && (a.Equals("yes", StringComparison.OrdinalIgnoreCase) || a.Equals(alert.Accept, StringComparison.OrdinalIgnoreCase));
            if (!accept && !a.Equals("no", StringComparison.OrdinalIgnoreCase) && !a.Equals(alert.Cancel, StringComparison.OrdinalIgnoreCase)
                && !(alert.Accept == null && a.Equals("yes", StringComparison.OrdinalIgnoreCase)))
                throw new PhoneException("Answer with one of: " + (alert.Accept != null ? alert.Accept + ", " : "") + alert.Cancel);
            alert.Answer(accept);
            return null;
        }

        string Permission(bool allow)
        {
            List<(string Group, TaskCompletionSource<bool> Answer)> answered;
            lock (permissionRequests)
            {
                if (permissionRequests.Count == 0) throw new PhoneException("No permission is being asked for.");
                string group = permissionRequests[0].Group; // one dialog answers every request for the group
                answered = permissionRequests.Where(r => r.Group == group).ToList();
                permissionRequests.RemoveAll(r => r.Group == group);
            }
            foreach (var r in answered) r.Answer.TrySetResult(allow);
            return null;
        }

        string AddToGallery(string file)
        {
            if (file == null) return PhoneState.AddGalleryImage();
            Directory.CreateDirectory(PhoneState.GalleryFolder);
            string to = Path.Combine(PhoneState.GalleryFolder, Path.GetFileName(file));
            File.Copy(file, to, true);
            File.SetLastWriteTimeUtc(to, DateTime.UtcNow);
            return to;
        }

        string Push(string kind, string rest)
        {
            switch (kind)
            {
                case "token":
                    PushToken(rest.Trim());
                    return "Firebase token " + rest.Trim();
                case "notification":
                    Background(() => firebase.OnMessageReceived(new RemoteMessage(new Dictionary<string, string>(), rest)));
                    return null;
                case "message":
                    var data = new Dictionary<string, string>();
                    string key = null;
                    foreach (string word in rest.Split(' '))
                    {
                        int eq = word.IndexOf('=');
                        if (eq > 0) data[key = word.Substring(0, eq)] = word.Substring(eq + 1);
                        else if (key != null) data[key] += " " + word;
                    }
                    if (data.Count == 0) throw new PhoneException("push message KEY=VALUE ...");
                    Background(() => firebase.OnMessageReceived(new RemoteMessage(data, null)));
                    return null;
                default: throw new PhoneException("push token T | push message K=V ... | push notification TEXT");
            }
        }

        void PushToken(string token)
        {
            // The token file keeps the token between launches with the same data folder, so Start
            // makes up a token only when the file is missing. After that the app gets a new token
            // only through the push token command, whereas Firebase may also refresh the token by
            // itself.
            File.WriteAllText(TokenFile, token);
            Background(() => firebase.OnNewToken(token));
        }

        // Runs app code on a worker thread (as Firebase and the web view's script bridge do); an exception ends the app.
        void Background(Action a)
        {
            try { Task.Run(a).GetAwaiter().GetResult(); }
            catch (Exception ex) { OnCrash(ex is TargetInvocationException tie ? tie.InnerException : ex); }
        }

        sealed class LogcatWriter : TextWriter
        {
            readonly StringBuilder line = new StringBuilder();
            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                lock (line)
                {
                    if (value == '\n') { AndroidHost.Logcat("I", "mono-stdout", line.ToString().TrimEnd('\r')); line.Clear(); }
                    else line.Append(value);
                }
            }
        }

        /// <summary>The writer the phone's screen goes to (the console as it was before the app's output went to logcat).</summary>
        public static TextWriter ScreenOut => screenOut ?? Console.Out;
    }
}
