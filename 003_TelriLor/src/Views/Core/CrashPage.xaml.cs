/*
 * Error page that clears stored settings in the background as soon as it is created.
 */
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CrashPage : ContentPage
    {
        public CrashPage()
        {
            InitializeComponent();
            Task.Run(async () => await Settings.Clear());
        }
    }
}
