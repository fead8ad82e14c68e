/*
 * Builds the template view that wraps a page in a bottom side drawer holding a menu. The drawer's
 * main area is a ContentPresenter, so the templated page's own content shows there, while the
 * drawer panel holds a scrollable column of buttons made by CreateMenuButton. Whether the drawer
 * is open and what each button does both come from the templated parent's BindingContext, through
 * MenuOpened and MenuCommand. The Resources entries DarkThemeColor, ButtonColor and
 * ButtonTextColor must exist, or the dictionary lookups throw.
 */
using Telerik.XamarinForms.Input;
using Telerik.XamarinForms.Primitives;
using Telerik.XamarinForms.Primitives.SideDrawer;
using Xamarin.Forms;

namespace TelriLor
{
    public partial class App : Application
    {
        private View LoadMenuDrawerTemplate()
        {
            RadSideDrawer drawer = new RadSideDrawer
            {
                StyleId = "drawer",
                DrawerLength = 200,
                DrawerLocation = SideDrawerLocation.Bottom,
                MainContent = new ContentPresenter()
            };
            // TwoWay lets the view model open or close the drawer, and also writes back when the
            // drawer is closed from the control itself.
            drawer.SetBinding(RadSideDrawer.IsOpenProperty, new TemplateBinding("BindingContext.MenuOpened", BindingMode.TwoWay));

            StackLayout menu = new StackLayout
            {
                Spacing = 0,
                BackgroundColor = (Color)Resources["DarkThemeColor"]
            };

            menu.Children.Add(CreateMenuButton("menuTicketsBtn", "Tickets", "tickets.png", MenuItemEntry.Tickets, new Thickness(10, 0, 0, 0)));
            menu.Children.Add(CreateMenuButton("menuDueSoonBtn", "Due Soon", "hourglass.png", MenuItemEntry.DueSoon, new Thickness(10, 0, 0, 0)));
            menu.Children.Add(CreateMenuButton("menuNearbyBtn", "Nearby", "pin.png", MenuItemEntry.Nearby, new Thickness(10, 0, 0, 0)));
            menu.Children.Add(CreateMenuButton("menuMapsBtn", "Maps", "globe.png", MenuItemEntry.Map, new Thickness(10, 0, 0, 0)));
            menu.Children.Add(CreateMenuButton("menuSearchBtn", "Search", "search.png", MenuItemEntry.Search, new Thickness(10, 0, 0, 0)));
            menu.Children.Add(CreateMenuButton("menuRoutesBtn", "Routes", "routes.png", MenuItemEntry.Routes, new Thickness(10, 0, 0, 0)));
            menu.Children.Add(CreateMenuButton("menuQueueBtn", "Queue", "queue.png", MenuItemEntry.Queue, new Thickness(10, 0, 0, 0)));
            menu.Children.Add(CreateMenuButton("menuSettingsBtn", "Settings", "settings.png", MenuItemEntry.Settings, new Thickness(10, 0, 0, 0)));
            // The 20-unit top margin sets Logout apart from the navigation entries above it.
            menu.Children.Add(CreateMenuButton("menuLogoutBtn", "Logout", "logout.png", MenuItemEntry.Logout, new Thickness(10, 20, 0, 0)));

            // Nine 72-unit buttons need 648 units, far more than the 200-unit drawer, so the
            // ScrollView keeps every entry reachable.
            drawer.DrawerContent = new ScrollView { Content = menu };
            return drawer;
        }

        private RadButton CreateMenuButton(string name, string text, string image, MenuItemEntry entry, Thickness margin)
        {
            RadButton button = new RadButton
            {
                StyleId = name,
                BackgroundColor = (Color)Resources["ButtonColor"],
                Text = text,
                Image = image,
                TextColor = (Color)Resources["ButtonTextColor"],
                HeightRequest = 72,
                Margin = margin,
                CommandParameter = entry,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            button.SetValue(RadButton.BorderThicknessProperty, new Thickness(0));
            button.SetValue(RadButton.HorizontalContentAlignmentProperty, TextAlignment.Start);
            // Every button binds to the same MenuCommand, and only the CommandParameter entry
            // tells the command which item was tapped.
            button.SetBinding(Button.CommandProperty, new TemplateBinding("BindingContext.MenuCommand"));
            return button;
        }
    }
}
