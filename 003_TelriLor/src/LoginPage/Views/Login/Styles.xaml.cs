/*
 * A XAML-compiled resource dictionary whose constructor loads the entries declared in its paired
 * markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor.LoginPage.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Styles : Xamarin.Forms.ResourceDictionary
    {
        public Styles()
        {
            // Without this call, the dictionary holds none of its markup-declared entries.
            InitializeComponent();
        }
    }
}
