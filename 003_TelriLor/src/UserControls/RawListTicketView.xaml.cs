/*
 * Shows the current locate ticket as a header and a list of label rows. The constructor fills the
 * view only when TicketManager.CurrentTicket is a LocateTicket. SetContent sets the header text,
 * colors the header from the ticket's legend, clears mainStack, resets Rows and then adds one row
 * per field. AddRow and AddBigRow skip empty values and share the Rows counter, so background
 * colors keep alternating even when fields are missing.
 */
using System;
using PolarisApi;
using PolarisApi.Tickets;
using Polaris;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RawListTicketView : ContentView
    {
        /// <summary>
        /// Counts the rows added since the last SetContent. An even count gives DarkThemeColor and
        /// an odd count gives BackgroundColor, so rows 0, 1, 2 come out dark, normal, dark.
        /// </summary>
        private int Rows = 0;

        public RawListTicketView()
        {
            InitializeComponent();

            // The `is` test is false for null too, so with no locate ticket the view keeps what
            // its XAML declares.
            if (TicketManager.CurrentTicket is LocateTicket)
            {
                this.SetContent((LocateTicket)TicketManager.CurrentTicket);
            }
        }

        public void SetContent(LocateTicket ticket)
        {
            string template = @"<html>
<body style='text-align:center'>
<div style='width: 95%; background-color: {3}; color: {4}; padding: 10px; font-size: 20; display: inline-block; text-align: left'><span>{1}</span><span style='float: right'>{2}</span></div>
<div style='display: inline-block'>
<pre style='text-align: left'>
{0}
</pre>
</div>
</body>
</html>";
            string color = "#008b8b";
            string textColor = "white";
            // A null legend leaves the header's XAML background, padding and label colors as they
            // are.
            var legend = TicketManager.GetTicketLegend(ticket);
            if(legend != null)
            {
                color = legend.Color;
                textColor = legend.TextColor;
            }
            string.Format(template, ticket.Raw, ticket.Ticket.ToUpper().Trim(), ticket.TypeOfMsg.ToUpper().Trim(), color, textColor);

            // Resetting here makes the first row of every call dark, whatever an earlier call left
            // in the counter.
            this.Rows = 0;

            var headerContainer = this.ticketHeader;

            lblTicket.Text = ticket.Ticket.ToUpper().Trim();
            lblTypeOfMsg.Text = ticket.TypeOfMsg.ToUpper().Trim();

            if(legend != null)
            {
                headerContainer.BackgroundColor = Xamarin.Forms.Color.FromHex(legend.Color);
                headerContainer.Padding = new Thickness(0, 12);
                // Only Label children get the legend text color; other children are left
                // unchanged.
                foreach(var item in headerContainer.Children)
                {
                    if(item is Xamarin.Forms.Label)
                    {
                        ((Xamarin.Forms.Label)item).TextColor = Xamarin.Forms.Color.FromHex(legend.TextColor);
                    }
                }
            }

            // Clearing first stops repeated SetContent calls from stacking the new rows under the
            // old ones.
            this.mainStack.Children.Clear();
            AddRow("Due By Date", ticket.DueBy.ToString());
            AddRow("Transmit Date", ticket.RecvDateTime.ToString());
            // The joined string always holds at least a space, so the empty check in AddRow never
            // drops this row even when both parts are empty.
            AddRow("Address", ticket.Address + " " + ticket.Street);
            // With Cross1 "Main" and Cross2 "Oak" this gives "Main & Oak"; with Cross2 null or ""
            // it gives "Main". If both are null the result is "" and the row is skipped.
            AddRow("Cross", ticket.Cross1 + ((ticket.Cross2 ?? "") != "" ? " & " + ticket.Cross2 : ""));
            AddRow("Subdivision", ticket.Subdivision);
            AddRow("City", ticket.Place);
            AddRow("County", ticket.Cnty);
            AddRow("State", ticket.State);
            AddRow("Type Of Work", ticket.WorkType);
            AddRow("Done For", ticket.DoneFor);
            // Longer free text goes through AddBigRow, which puts the label and value in a
            // vertical StackLayout.
            AddBigRow("Excav. Area", ticket.Location);
            AddRow("Company", ticket.Company);
            AddRow("Type", ticket.Type);
            AddRow("CompanyPhone", ticket.CompanyPhone);
            AddRow("Caller", ticket.Caller);
            AddRow("Field Contact", ticket.FieldContact);
            AddRow("Field Contact #", ticket.FieldContactPhone);
            AddRow("Map Book", ticket.MapBook);
            AddBigRow("Grids", ticket.Grids);
            
        }

        /// <summary>
        /// Returns null and adds nothing for a null or empty value, leaving Rows unchanged;
        /// otherwise it trims the value, appends the row to mainStack and returns its container.
        /// </summary>
        public FlexLayout AddRow(string desc, string value, bool valRightJustify=true)
        {
            if(String.IsNullOrEmpty(value))
            {
                return null;
            }
            value = value.Trim();

            // The color keys must exist in the application resources, because the indexer result
            // is cast straight to Color.
            var container = new FlexLayout()
            {
                Direction = FlexDirection.Column,
                Wrap = FlexWrap.Wrap,
                JustifyContent = FlexJustify.Start,
                Padding = 0,
                Margin = 0,
                BackgroundColor = (this.Rows % 2 == 0) ? (Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["DarkThemeColor"] : (Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["BackgroundColor"]
            };
            // With false, ColumnReverse puts the value above the description.
            if(!valRightJustify)
            {
                container.Direction = FlexDirection.ColumnReverse;
            }

            // The label style comes from this view's own resources, while the row colors come from
            // the application resources.
            var descStyle = (Style)base.Resources["ListLabelStyle"];

            var descLabel = new Label()
            {
                Text = desc + ":",
                WidthRequest = 128,
                Style = descStyle,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Start
            };

            var valLabel = new Label()
            {
                Text = value,
                Style = descStyle,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start
            };

            container.Children.Add(descLabel);
            container.Children.Add(valLabel);
            this.mainStack.Children.Add(container);

            // The counter moves only after a row is really added.
            this.Rows++;
            return container;
        }

        /// <summary>
        /// Works like AddRow (same skip, trim, colors and counter) but uses a vertical StackLayout
        /// and has no reverse option.
        /// </summary>
        public StackLayout AddBigRow(string desc, string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return null;
            }
            value = value.Trim();

            var container = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 0,
                Margin = 0,
                BackgroundColor = (this.Rows % 2 == 0) ? (Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["DarkThemeColor"] : (Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["BackgroundColor"]
            };

            var descStyle = (Style)base.Resources["ListLabelStyle"];

            var descLabel = new Label()
            {
                Text = desc + ":",
                WidthRequest = 128,
                Style = descStyle,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Start
            };

            var valLabel = new Label()
            {
                Text = value,
                Style = descStyle,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start
            };

            container.Children.Add(descLabel);
            container.Children.Add(valLabel);
            this.mainStack.Children.Add(container);

            // Sharing Rows with AddRow keeps the alternation going across both kinds of row.
            this.Rows++;
            return container;
        }
    }
}
