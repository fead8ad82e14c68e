/*
 * Holds one photo's image, filename, attachment ID and done flag, plus a status text and status
 * image that notify bound views when changed.
 */
using Xamarin.Forms;
using Telerik.XamarinForms.Common;

namespace TelriLor
{
    public class PhotoItem : NotifyPropertyChangedBase
    {
        public long AttachmentID = 0;
        /// <summary>
        /// Image, Filename and IsDone raise no change notification, so later edits to them do not
        /// reach bindings.
        /// </summary>
        public ImageSource Image { get; set; }
        public string Filename { get; set; }
        public bool IsDone { get; set; } = false;
        private string _status;
        public string Status {
            get { return _status; }
            set {
                // Assigning an equal value returns early, so no redundant PropertyChanged event
                // fires.
                if (_status == value)
                    return;
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        private ImageSource _statusimg;
        public ImageSource StatusImage { get {
                return _statusimg;
            }
            set {
                if (_statusimg == value)
                    return;
                _statusimg = value;
                OnPropertyChanged(nameof(StatusImage));
            }
        }
    }
}
