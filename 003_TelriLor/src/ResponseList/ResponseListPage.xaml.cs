namespace TelriLor
{
    using System.Threading.Tasks;
    using PolarisApi;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    /// <summary>
    /// Response list page.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ResponseListPage : ContentPage
    {
        /// <summary>
        /// Task completion source.
        /// </summary>
        private TaskCompletionSource<ResponseDefinition> _taskCompletionSource;

        /// <summary>
        /// Initializes a new instance of the <see cref="ResponseListPage"/> class.
        /// </summary>
        public ResponseListPage()
        {
            this.InitializeComponent();

            this.respView.ResponseSelected += this.RespView_ResponseSelected;
        }

        /// <summary>
        /// Response selected event handler.
        /// </summary>
        /// <param name="resp">Slected response.</param>
        private void RespView_ResponseSelected(ResponseDefinition resp)
        {
            // Selections made while nobody is waiting are dropped.
            if (this._taskCompletionSource != null)
            {
                this._taskCompletionSource.SetResult(resp);
                // Clearing after SetResult stops a second selection from completing the same task
                // again, which would throw.
                this._taskCompletionSource = null;
            }
        }

        /// <summary>
        /// Asynchronously waits for a response to be selected.
        /// </summary>
        /// <returns>Returns Task for one ResponseDefinition object.</returns>
        public Task<ResponseDefinition> WaitForResponse()
        {
            // A second call before any selection replaces the pending source, so the earlier task
            // never completes.
            this._taskCompletionSource = new TaskCompletionSource<ResponseDefinition>();

            return this._taskCompletionSource.Task;
        }
    }
}
