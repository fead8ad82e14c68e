/*
 * Once its XAML is loaded, the page passes the given animation to its result view's SetSuccess.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor {

    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class ResponseResultPage : ContentPage {

        #region Constructor

        public ResponseResultPage(ResponseResultView.Animations animation) {

            InitializeComponent();

            // resultView exists only after InitializeComponent has built the XAML tree.
            resultView.SetSuccess(animation);
        }

        #endregion Constructor

    }
}
