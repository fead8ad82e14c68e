// Stand-in for Xamarin.Forms' Application, pages and navigation (Page, ContentPage, NavigationPage, INavigation):
// a real navigation stack and modal stack, Appearing/Disappearing on the page that becomes visible or hidden,
// the back key, and DisplayAlert answered by the phone (Xamarin.Forms.Host).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.Host;

namespace Xamarin.Forms
{
    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        IReadOnlyList<Page> ModalStack { get; }
        Task PushAsync(Page page);
        Task PushModalAsync(Page page);
        Task<Page> PopModalAsync();
        Task PopToRootAsync();
        Task PopToRootAsync(bool animated);
        void InsertPageBefore(Page page, Page before);
    }

    public class Application : Element
    {
        Page mainPage;
        Page visible;
        ResourceDictionary resources;
        internal readonly List<Page> Modal = new List<Page>();

        public Application() { Current = this; }

        public static Application Current { get; set; }

        public ResourceDictionary Resources { get => resources ?? (resources = new ResourceDictionary()); set => resources = value; }

        public Page MainPage
        {
            get => mainPage;
            // Setting null is accepted here and only clears the old page's parent; in
            // Xamarin.Forms the Application.MainPage setter throws ArgumentNullException on null.
            set
            {
                if (mainPage == value) return;
                if (mainPage != null) mainPage.Parent = null;
                mainPage = value;
                if (value != null) value.Parent = this;
                OnPropertyChanged();
                NavigationChanged();
            }
        }

        internal IReadOnlyList<Page> ModalPages { get { lock (Modal) return Modal.ToArray(); } }

        public void Quit() => FormsHost.RaiseQuit(this);

        protected virtual void OnStart() { }
        protected virtual void OnSleep() { }
        protected virtual void OnResume() { }

        internal void HostStart() { OnStart(); NavigationChanged(); }
        internal void HostSleep() => OnSleep();
        internal void HostResume() => OnResume();

        /// <summary>Sends Disappearing/Appearing when the page the user sees changed, then tells the host.</summary>
        internal void NavigationChanged()
        {
            var now = HostTree.CurrentPage(this);
            if (now != visible)
            {
                var old = visible;
                visible = now;
                old?.SendDisappearing();
                now?.SendAppearing();
            }
            FormsHost.RaiseNavigationChanged();
        }
    }

    public class Page : VisualElement
    {
        public static readonly BindableProperty TitleProperty = Bp.P<Page>(nameof(Title), typeof(string));
        public static readonly BindableProperty PaddingProperty = Bp.P<Page>(nameof(Padding), typeof(Thickness));
        bool appeared;

        public Page() { ToolbarItems = new ElementCollection<ToolbarItem>(this); }

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public IList<ToolbarItem> ToolbarItems { get; }

        public event EventHandler Appearing;
        public event EventHandler Disappearing;

        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }

        internal void SendAppearing()
        {
            if (appeared) return;
            appeared = true;
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
        }

        internal void SendDisappearing()
        {
            if (!appeared) return;
            appeared = false;
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Default: a modal page closes itself; any other page leaves the key to Android.</summary>
        protected virtual bool OnBackButtonPressed()
        {
            if (!(Parent is Application app) || app.MainPage == this) return false;
            _ = Navigation.PopModalAsync();
            return true;
        }

        internal bool SendBackButtonPressed() => OnBackButtonPressed();

        public Task DisplayAlert(string title, string message, string cancel)
            => FormsHost.ShowAlert(this, title, message, null, cancel).Result;
    }

    [ContentProperty(nameof(Content))]
    public class ContentPage : Page
    {
        public static readonly BindableProperty ContentProperty = Bp.P<ContentPage>(nameof(Content), typeof(View), null, Bp.Adopt);
        public static readonly BindableProperty ControlTemplateProperty = Bp.P<ContentPage>(nameof(ControlTemplate), typeof(ControlTemplate), null,
            (b, o, n) => { var p = (ContentPage)b; p.TemplateRoot = ElementTemplate.Apply(p, p.TemplateRoot, (ControlTemplate)n); });

        internal View TemplateRoot;

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public ControlTemplate ControlTemplate { get => (ControlTemplate)GetValue(ControlTemplateProperty); set => SetValue(ControlTemplateProperty, value); }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (TemplateRoot != null) SetInheritedBindingContext(Content, BindingContext);
        }
    }

    public class NavigationPage : Page
    {
        public static readonly BindableProperty BarBackgroundColorProperty = Bp.P<NavigationPage>(nameof(BarBackgroundColor), typeof(Color));
        public static readonly BindableProperty BarTextColorProperty = Bp.P<NavigationPage>(nameof(BarTextColor), typeof(Color));
        public static readonly BindableProperty HasNavigationBarProperty = Bp.P<NavigationPage>("HasNavigationBar", typeof(bool), true);

        internal readonly List<Page> Stack = new List<Page>();

        public NavigationPage(Page root) { Push(root); }

        public Color BarBackgroundColor { get => (Color)GetValue(BarBackgroundColorProperty); set => SetValue(BarBackgroundColorProperty, value); }
        public Color BarTextColor { get => (Color)GetValue(BarTextColorProperty); set => SetValue(BarTextColorProperty, value); }
        public Page CurrentPage { get { lock (Stack) return Stack.LastOrDefault(); } }

        public static bool GetHasNavigationBar(BindableObject page) => (bool)page.GetValue(HasNavigationBarProperty);
        public static void SetHasNavigationBar(BindableObject page, bool value) => page.SetValue(HasNavigationBarProperty, value);

        internal void Push(Page page)
        {
            lock (Stack)
            {
                if (Stack.Contains(page)) throw new InvalidOperationException("Page must not already have a parent.");
                Stack.Add(page);
            }
            page.Parent = this;
            Changed();
        }

        internal Page Pop()
        {
            Page p;
            lock (Stack)
            {
                if (Stack.Count < 2) return null;
                p = Stack[Stack.Count - 1];
                Stack.RemoveAt(Stack.Count - 1);
            }
            Changed();
            p.Parent = null;
            return p;
        }

        internal void PopToRoot()
        {
            List<Page> popped;
            lock (Stack)
            {
                popped = Stack.Skip(1).ToList();
                if (Stack.Count > 1) Stack.RemoveRange(1, Stack.Count - 1);
            }
            Changed();
            foreach (var p in popped) p.Parent = null;
        }

        internal void Insert(Page page, Page before)
        {
            lock (Stack)
            {
                int i = Stack.IndexOf(before);
                if (i < 0) throw new ArgumentException("before must be a child of the NavigationPage", nameof(before));
                Stack.Insert(i, page);
            }
            page.Parent = this;
            Changed();
        }

        void Changed()
        {
            OnPropertyChanged(nameof(CurrentPage));
            for (Element e = this; e != null; e = e.Parent)
                if (e is Application a) { a.NavigationChanged(); break; }
        }

        protected override bool OnBackButtonPressed()
        {
            var current = CurrentPage;
            if (current != null && current.SendBackButtonPressed()) return true;
            if (Pop() != null) return true;
            return base.OnBackButtonPressed();
        }
    }

    /// <summary>Page.Navigation: push/pop on the NavigationPage that holds the element, modal pages on the application.</summary>
    sealed class NavigationProxy : INavigation
    {
        readonly Element owner;
        public NavigationProxy(Element owner) { this.owner = owner; }

        NavigationPage Nav()
        {
            for (var e = owner; e != null; e = e.Parent)
                if (e is NavigationPage n) return n;
            return null;
        }

        NavigationPage NavOrThrow() => Nav() ?? throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");

        static Application App => Application.Current ?? throw new InvalidOperationException("No Application.");

        public IReadOnlyList<Page> NavigationStack
        {
            get { var n = Nav(); if (n == null) return new Page[0]; lock (n.Stack) return n.Stack.ToArray(); }
        }

        public IReadOnlyList<Page> ModalStack => App.ModalPages;

        /// <summary>
        /// The page is pushed at once and an already completed task is returned; in Xamarin.Forms
        /// the returned task finishes only after the platform has shown the page.
        /// </summary>
        public Task PushAsync(Page page) { NavOrThrow().Push(page); return Task.CompletedTask; }

        public Task PopToRootAsync() { NavOrThrow().PopToRoot(); return Task.CompletedTask; }
        /// <summary>
        /// The animated flag is ignored in this stub; in Xamarin.Forms it chooses whether the pop
        /// is animated.
        /// </summary>
        public Task PopToRootAsync(bool animated) => PopToRootAsync();

        public void InsertPageBefore(Page page, Page before) => NavOrThrow().Insert(page, before);

        public Task PushModalAsync(Page page)
        {
            var app = App;
            lock (app.Modal) app.Modal.Add(page);
            page.Parent = app;
            app.NavigationChanged();
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync()
        {
            var app = App;
            Page p;
            lock (app.Modal)
            {
                if (app.Modal.Count == 0) throw new InvalidOperationException("PopModalAsync failed because modal stack is currently empty.");
                p = app.Modal[app.Modal.Count - 1];
                app.Modal.RemoveAt(app.Modal.Count - 1);
            }
            app.NavigationChanged();
            p.Parent = null;
            return Task.FromResult(p);
        }
    }
}
