/*
 * Shows the map screen with a MainViewModel that uses this page as its navigation handler;
 * ViewTicket builds a TicketPage from origin and tid and opens it through App.SwitchPage.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapPage : ContentPage, INavigationHandler
    {
        public MapPage()
        {
         
            InitializeComponent();
            Title = "Map";
            BindingContext = new MainViewModel
            {
                NavigationHandler = this
            };
        }

        public void ViewTicket(string origin, int tid)
        {
            SwitchPage(new TicketPage(origin, tid));
        }
        public void LoadView(ViewType viewType) { }
        public void SetView(ContentView view) { }
        public void SwitchPage(Page p)
        {
           App.SwitchPage(p);
        }
    }
}
