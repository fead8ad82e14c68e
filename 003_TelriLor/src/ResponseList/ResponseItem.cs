namespace TelriLor
{
    using System;
    using Telerik.XamarinForms.Common;
    using Xamarin.Forms;

    /// <summary>
    /// Response list item data.
    /// </summary>
    public class ResponseItem : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Gets or sets response ID.
        /// </summary>
        public long ResponseID { get; set; }

        /// <summary>
        /// Gets or sets ticket.
        /// </summary>
        public string Ticket { get; set; }

        /// <summary>
        /// Gets or sets color.
        /// </summary>
        public string Color { get; set; }

        /// <summary>
        /// Gets or sets text color.
        /// </summary>
        public string TextColor { get; set; }

        /// <summary>
        /// Gets or sets bordercolor.
        /// </summary>
        public string BorderColor { get; set; }

        /// <summary>
        /// Gets or sets response description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets Ticket ID.
        /// </summary>
        public long TicketID { get; set; }

        /// <summary>
        /// Gets or sets Response.
        /// </summary>
        public string Response { get; set; }

        /// <summary>
        /// Gets or sets Response Date.
        /// </summary>
        public DateTime ResponseDate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this is done.
        /// </summary>
        public bool IsDone { get; set; }

        /// <summary>
        /// Backing store for Status.
        /// </summary>
        private string _status;

        /// <summary>
        /// Gets or sets Status.
        /// </summary>
        public string Status
        {
            get { return _status; }
            set
            {
                // Only Status and StatusImage raise change notifications, so only they refresh
                // bound views once the item is shown. Setting an equal value raises nothing.
                if (_status == value) return;
                _status = value;
                // The name passed must match the property name exactly, or bindings on Status will
                // not update.
                OnPropertyChanged("Status");
            }
        }

        /// <summary>
        /// Backing store for StatusImage.
        /// </summary>
        private ImageSource _statusimg;

        /// <summary>
        /// Gets or sets status image.
        /// </summary>
        public ImageSource StatusImage
        {
            get { return _statusimg; }
            set
            {
                // Same rule as Status: an unchanged image raises no notification. The other fields
                // do not notify at all, so values set on them later do not reach the view.
                if (_statusimg == value) return;
                _statusimg = value;
                OnPropertyChanged("StatusImage");
            }
        }
    }
}
