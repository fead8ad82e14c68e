using PolarisApi;
using PolarisApi.Tickets;
using Telerik.XamarinForms.Input;
using Xamarin.Forms;

namespace TelriLor
{
    /// <summary>
    /// One response row of the ResponseView: its controls, the chosen response and the ticket it answers.
    /// </summary>
    public class ResponseGroup
    {
        public StackLayout Layout { get; set; }
        public RadEntry Entry { get; set; }
        public RadButton Button { get; set; }
        /// <summary>
        /// Null until the user picks a response with this row's button.
        /// </summary>
        public ResponseDefinition Response { get; set; }
        public ITicket Ticket { get; set; }
    }
}
