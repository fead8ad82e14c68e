using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor {

    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class ResponseResultPage : ContentPage {

        #region Constructor

        public ResponseResultPage(ResponseResultView.Animations n) {

            InitializeComponent();

            resultView.SetSuccess(n);
        }

        #endregion Constructor

    }
}
