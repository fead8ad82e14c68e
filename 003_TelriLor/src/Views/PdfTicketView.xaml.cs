/*
 * Content view whose constructor only loads its compiled XAML layout.
 */
using Newtonsoft.Json;
using PolarisApi.Tickets;
using QuataNex;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PdfTicketView : ContentView
    {
        public PdfTicketView()
        {
            InitializeComponent();
        }
    }
}
