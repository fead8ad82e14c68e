/*
 * Code-behind for a content view whose XAML is compiled at build time; the constructor only loads
 * that markup.
 */
using Telerik.XamarinForms.Primitives;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor.LoginPage.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TryLoginView : ContentView
    {
        public TryLoginView()
        {
            InitializeComponent();
        }
    }
}
