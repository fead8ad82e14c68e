// Stand-in for the Android platform assembly of Xamarin.Forms (Xamarin.Forms.Platform.Android): Forms.Init and the
// activity that hosts the Application. Rendering is the stand-in phone's text screen (stubs/Phone).
using System;
using Xamarin.Forms.Host;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }
        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle) { IsInitialized = true; }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Application application;
        bool started;

        protected void LoadApplication(Application application)
        {
            if (!Forms.IsInitialized)
                throw new InvalidOperationException("Call Xamarin.Forms.Forms.Init() before LoadApplication()");
            Application.Current = application;
            this.application = application;
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (application != null && !started)
            {
                started = true;
                FormsHost.SendStart(application);
            }
        }
    }
}
