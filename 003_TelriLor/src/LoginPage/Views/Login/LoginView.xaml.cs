/*
 * Builds a XAML-defined login view and, when constructed, fills its version label with the
 * installed app's version string.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Telerik.XamarinForms.Primitives;
using Telerik.XamarinForms.Input;
using Lottie.Forms;

namespace TelriLor.LoginPage.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginView : ContentView
    {
        public LoginView()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which creates versionlbl; before that call the
            // field is null.
            versionlbl.Text = $"Version: {AppInfo.VersionString}";
        }
    }
}
