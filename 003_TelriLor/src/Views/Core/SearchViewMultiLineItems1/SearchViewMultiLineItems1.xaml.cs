/*
 * Xamarin.Forms page whose XAML-declared layout is compiled ahead of time and built by its
 * constructor.
 */
using Telerik.XamarinForms.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor.Views.Core.SearchViewMultiLineItems1
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchViewMultiLineItems1 : ContentPage
    {
        public SearchViewMultiLineItems1()
        {
            // Named XAML elements stay null until this call builds them.
            InitializeComponent();
        }
    }
}
