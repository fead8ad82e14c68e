// Stand-in for the Android platform side of Xamarin.Forms (the renderers and the platform's main looper):
// the hooks through which the stand-in phone (stubs/Phone) runs the UI thread, fires timers, shows and answers
// alerts, walks the visual tree and sees the page stack. Not part of the real Xamarin.Forms API.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Forms.Host
{
    /// <summary>Implemented by controls (e.g. in stubs/Controls) that hold child elements: returns the children the user
    /// sees now (e.g. the selected tab's content, the drawer when open). Such controls also set child.Parent = this when
    /// a child view is assigned (and null on the old one), so BindingContext flows down and TemplateBinding finds its source.</summary>
    public interface IHostChildren
    {
        IEnumerable<object> GetHostChildren();
    }

    /// <summary>A timer started with Device.StartTimer; the phone calls Fire() when it decides the interval passed.</summary>
    public sealed class HostTimer
    {
        internal HostTimer(TimeSpan interval, Func<bool> callback) { Interval = interval; Callback = callback; }
        public TimeSpan Interval { get; }
        public Func<bool> Callback { get; }
        public bool Stopped { get; private set; }
        /// <summary>Runs the callback once (call it on the UI thread); a false return stops and removes the timer.</summary>
        public bool Fire()
        {
            if (Stopped) return false;
            if (!Callback()) { Stopped = true; lock (FormsHost.Timers) FormsHost.Timers.Remove(this); }
            return !Stopped;
        }
    }

    /// <summary>An open Page.DisplayAlert; the phone shows it and calls Answer.</summary>
    public sealed class HostAlert
    {
        readonly TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        internal HostAlert(Page page, string title, string message, string accept, string cancel)
        { Page = page; Title = title; Message = message; Accept = accept; Cancel = cancel; }
        public Page Page { get; }
        public string Title { get; }
        public string Message { get; }
        /// <summary>Null for the one-button form DisplayAlert(title, message, cancel).</summary>
        public string Accept { get; }
        public string Cancel { get; }
        public Task<bool> Result => tcs.Task;
        public bool IsAnswered => tcs.Task.IsCompleted;
        /// <summary>accept = true presses Accept, false presses Cancel.</summary>
        public void Answer(bool accept)
        {
            lock (FormsHost.Alerts) FormsHost.Alerts.Remove(this);
            tcs.TrySetResult(accept);
        }
    }

    public static class FormsHost
    {
        /// <summary>Posts an action to the UI thread. When null, Device runs the action inline.</summary>
        public static Action<Action> Dispatcher { get; set; }
        /// <summary>True when the caller is on the UI thread. When null, every thread counts as the UI thread.</summary>
        public static Func<bool> IsMainThread { get; set; }

        /// <summary>Running timers (lock the list when reading it from another thread).</summary>
        public static readonly List<HostTimer> Timers = new List<HostTimer>();
        public static event Action<HostTimer> TimerStarted;

        /// <summary>Alerts not answered yet, oldest first (lock the list when reading it from another thread).</summary>
        public static readonly List<HostAlert> Alerts = new List<HostAlert>();
        public static event Action<HostAlert> AlertShown;

        /// <summary>Raised after every navigation change (MainPage set, push, pop, modal push/pop, insert).</summary>
        public static event Action NavigationChanged;

        /// <summary>Children of an element as the user would see them: page Content (or its ControlTemplate root),
        /// layout Children, ContentView/ScrollView Content, ViewCell View, ListView rows (each cell's View, or the item's text when there is no ItemTemplate), ContentPresenter's
        /// presented content; controls implementing IHostChildren give their own.</summary>
        public static IEnumerable<object> Children(object element) => HostTree.Children(element);

        /// <summary>MainPage, then the pages of its NavigationPage stack, then each modal page (a modal NavigationPage followed by its stack).</summary>
        public static IReadOnlyList<Page> PageStack() => HostTree.PageStack();
        /// <summary>The page the user sees: the top modal page, else the top of MainPage's navigation stack, else MainPage.</summary>
        public static Page CurrentPage => HostTree.CurrentPage();
        /// <summary>The modal stack of the current application.</summary>
        public static IReadOnlyList<Page> ModalStack => Application.Current?.ModalPages ?? (IReadOnlyList<Page>)Array.Empty<Page>();

        /// <summary>Lifecycle calls the platform makes: OnStart (then the visible page appears), OnSleep, OnResume.</summary>
        public static void SendStart(Application app) => app.HostStart();
        public static void SendSleep(Application app) => app.HostSleep();
        public static void SendResume(Application app) => app.HostResume();
        /// <summary>The Android back key: asks the top modal page, else MainPage (a NavigationPage asks its current page,
        /// then pops). Returns false when nothing handled it (Android would close the app).</summary>
        public static Task<bool> SendBackButtonPressed() => Task.FromResult(HostTree.Back());
        /// <summary>The user put the focus on an element (e.g. tapped an entry): raises its Focused event.</summary>
        public static void SendFocus(VisualElement element) => element.SendFocused();
        /// <summary>Raised when the app calls Application.Quit().</summary>
        public static event Action<Application> QuitRequested;
        /// <summary>A tap on a ListView row: selects the item and raises ItemSelected and ItemTapped.</summary>
        public static void TapItem(ListView list, object item) => list.HostTap(item);
        /// <summary>A tap on a toolbar item: runs its Command (if it can execute) and raises Clicked.</summary>
        public static void Activate(ToolbarItem item) => item.HostActivate();
        /// <summary>Forgets timers, alerts and Application.Current (between app launches in one process).</summary>
        public static void Reset()
        {
            lock (Timers) Timers.Clear();
            lock (Alerts) Alerts.Clear();
            Application.Current = null;
            DependencyService.Reset();
            MessagingCenter.Reset();
        }

        internal static void AddTimer(HostTimer t) { lock (Timers) Timers.Add(t); TimerStarted?.Invoke(t); }
        internal static HostAlert ShowAlert(Page p, string title, string msg, string accept, string cancel)
        {
            var a = new HostAlert(p, title, msg, accept, cancel);
            lock (Alerts) Alerts.Add(a);
            AlertShown?.Invoke(a);
            return a;
        }
        internal static void RaiseNavigationChanged() => NavigationChanged?.Invoke();
        internal static void RaiseQuit(Application app) => QuitRequested?.Invoke(app);
    }

    static class HostTree
    {
        public static IEnumerable<object> Children(object element)
        {
            switch (element)
            {
                case IHostChildren h: return h.GetHostChildren() ?? Array.Empty<object>();
                case NavigationPage n: return One(n.CurrentPage);
                case ContentPage p: return One((object)p.TemplateRoot ?? p.Content);
                case ContentView v: return One((object)v.TemplateRoot ?? v.Content);
                case TemplatedView t: return One(t.TemplateRoot);
                case ContentPresenter c: return One(c.Content);
                case ScrollView s: return One(s.Content);
                case Layout<View> l: return new List<object>(l.Children);
                case ListView lv: return lv.Cells.ConvertAll(c => c is ViewCell vc ? vc.View : c);
                case ViewCell cell: return One(cell.View);
                default: return Array.Empty<object>();
            }
        }

        static IEnumerable<object> One(object o) => o == null ? Array.Empty<object>() : new[] { o };

        public static IReadOnlyList<Page> PageStack()
        {
            var l = new List<Page>();
            var app = Application.Current;
            if (app == null) return l;
            void Add(Page p)
            {
                if (p == null) return;
                l.Add(p);
                if (p is NavigationPage n) lock (n.Stack) l.AddRange(n.Stack);
            }
            Add(app.MainPage);
            foreach (var m in app.ModalPages) Add(m);
            return l;
        }

        public static Page CurrentPage() => Application.Current == null ? null : CurrentPage(Application.Current);

        internal static Page CurrentPage(Application app)
        {
            var modal = app.ModalPages;
            var p = modal.Count > 0 ? modal[modal.Count - 1] : app.MainPage;
            while (p is NavigationPage n && n.CurrentPage != null) p = n.CurrentPage;
            return p;
        }

        public static bool Back()
        {
            var app = Application.Current;
            if (app == null) return false;
            var modal = app.ModalPages;
            var p = modal.Count > 0 ? modal[modal.Count - 1] : app.MainPage;
            return p != null && p.SendBackButtonPressed();
        }
    }
}
