using Newtonsoft.Json;
using PolarisApi.Models;
using PolarisApi.Tickets;
using QuataNex;
using TelriLor.Models;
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
