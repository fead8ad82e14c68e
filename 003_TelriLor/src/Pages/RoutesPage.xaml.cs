/*
 * Displays a route response as a page by hosting a RoutesView built from it.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PolarisApi;

namespace TelriLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RoutesPage : ContentPage
    {
        public RoutesPage(RouteResponse r)
        {
            InitializeComponent();

            // Assigned after InitializeComponent, so this view replaces any content the XAML may
            // have set.
            Content = new RoutesView(r);
        }
    }
}
