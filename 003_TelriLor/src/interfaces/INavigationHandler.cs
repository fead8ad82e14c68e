/*
 * Contract for navigating by ViewType, switching to a whole Page, or setting a ContentView
 * directly.
 */
using Xamarin.Forms;

namespace TelriLor
{
    public interface INavigationHandler
    {
        void LoadView(ViewType viewType);
        void SwitchPage(Page p);
        void SetView(ContentView view);
    }
}
