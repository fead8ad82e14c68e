/*
 * Lets a caller await the next response picked on this page. WaitForResponse creates a pending
 * task, and the view's ResponseSelected event completes it with the picked string. Selections made
 * while no wait is pending are ignored.
 */
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor {
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class RouteListPage : ContentPage {

        #region Fields

        private TaskCompletionSource<string> _taskCompletionSource;

        #endregion Fields

        #region Constructor

        public RouteListPage() {

            InitializeComponent();

            respView.ResponseSelected += RespView_ResponseSelected;
        }

        private void RespView_ResponseSelected(string resp) {

            if (_taskCompletionSource != null) {

                _taskCompletionSource.SetResult(resp);

                // Clearing the field stops a later selection from calling SetResult on the already
                // completed task, which would throw.
                _taskCompletionSource = null;
            }
        }

        #endregion Constructor

        #region Methods

        public Task<string> WaitForResponse() {

            _taskCompletionSource = new TaskCompletionSource<string>();

            return _taskCompletionSource.Task;
        }

        #endregion Methods

    }
}
