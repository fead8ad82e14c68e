using System.Collections.Generic;
using TelriLor.Code;
using Telerik.XamarinForms.Input;
using Xamarin.Forms;

namespace TelriLor
{
    public partial class App : Application
    {
        private void InitializeComponent()
        {
            var navigationPageStyle = new Style(typeof(NavigationPage));
            navigationPageStyle.Setters.Add(new Setter { Property = NavigationPage.BarBackgroundColorProperty, Value = Color.FromHex("#2a323d") });
            navigationPageStyle.Setters.Add(new Setter { Property = NavigationPage.BarTextColorProperty, Value = Color.White });
            this.Resources.Add(navigationPageStyle);

            var backgroundColor = Color.FromHex("#3b3f4a");
            var darkThemeColor = Color.FromHex("#2a323d");
            var themeColor = Color.FromHex("#3b3f4a");
            var lightColor = Color.White;
            var lightTextColor = Color.White;
            var watermarkTextColor = Color.FromHex("#959595");
            var darkTextColor = Color.FromHex("#272727");
            var textboxBackground = Color.FromHex("#494c57");
            var activeButtonColor = Color.FromHex("#2f729d");
            var activeButtonTextColor = Color.White;
            var buttonColor = Color.FromHex("#2a323d");
            var buttonTextColor = Color.White;
            var blueThemeColor = Color.FromHex("#2196f3");

            this.Resources.Add("BackgroundColor", backgroundColor);
            this.Resources.Add("DarkThemeColor", darkThemeColor);
            this.Resources.Add("ThemeColor", themeColor);
            this.Resources.Add("LightColor", lightColor);
            this.Resources.Add("LightTextColor", lightTextColor);
            this.Resources.Add("WatermarkTextColor", watermarkTextColor);
            this.Resources.Add("DarkTextColor", darkTextColor);
            this.Resources.Add("TextboxBackground", textboxBackground);
            this.Resources.Add("ActiveButtonColor", activeButtonColor);
            this.Resources.Add("ActiveButtonTextColor", activeButtonTextColor);
            this.Resources.Add("ButtonColor", buttonColor);
            this.Resources.Add("ButtonTextColor", buttonTextColor);
            this.Resources.Add("BlueThemeColor", blueThemeColor);

            var menuColorConverter = new MenuColorConverter();
            menuColorConverter.TrueColor = activeButtonColor;
            menuColorConverter.FalseColor = buttonColor;
            this.Resources.Add("colorActiveBtn", menuColorConverter);

            var menuColorConverter1 = new MenuColorConverter();
            menuColorConverter1.TrueColor = activeButtonTextColor;
            menuColorConverter1.FalseColor = buttonTextColor;
            this.Resources.Add("colorActiveText", menuColorConverter1);

            var labelStyle = new Style(typeof(Label));
            labelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = lightTextColor });
            this.Resources.Add(labelStyle);

            var buttonStyle = new Style(typeof(RadButton));
            buttonStyle.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = lightTextColor });
            this.Resources.Add(buttonStyle);

            var drawerTemplate = new ControlTemplate();
            var drawerTemplateLoader = new MenuDrawerTemplateLoader();
            drawerTemplateLoader.parentValues = new object[] { drawerTemplate, this };
            drawerTemplateLoader.root = this;
            ((Xamarin.Forms.Internals.IDataTemplate)drawerTemplate).LoadTemplate = drawerTemplateLoader.LoadDataTemplate;
            this.Resources.Add("MenuDrawer", drawerTemplate);

            var picker = new Style(typeof(Picker));
            picker.Setters.Add(new Setter { Property = Picker.TextColorProperty, Value = lightTextColor });
            picker.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = textboxBackground });
            this.Resources.Add("PickerStyle", picker);

            var label = new Style(typeof(Label));
            label.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = lightTextColor });
            label.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 20d });
            label.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
            label.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });
            label.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0, 30) });
            this.Resources.Add("TitleLabelStyle", label);

            var labelStyle2 = new Style(typeof(Label));
            labelStyle2.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = lightTextColor });
            labelStyle2.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 20d });
            labelStyle2.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
            labelStyle2.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });
            labelStyle2.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0, 5) });
            this.Resources.Add("LargeLabelStyle", labelStyle2);

            var labelStyle3 = new Style(typeof(Label));
            labelStyle3.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = lightTextColor });
            labelStyle3.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 12d });
            labelStyle3.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });
            labelStyle3.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0, 5) });
            this.Resources.Add("MediumLabelStyle", labelStyle3);

            var button1 = new Style(typeof(RadButton));
            button1.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = lightTextColor });
            button1.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = darkThemeColor });
            button1.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 14d });
            button1.Setters.Add(new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold });
            button1.Setters.Add(new Setter { Property = RadButton.VerticalContentAlignmentProperty, Value = TextAlignment.Center });
            button1.Setters.Add(new Setter { Property = RadButton.HorizontalContentAlignmentProperty, Value = TextAlignment.Center });
            button1.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 48d });
            var on = new On();
            on.Platform = new List<string>(1) { "UWP" };
            on.Value = "0,0,0,16";
            var onPlatform = new OnPlatform<Thickness>();
            onPlatform.Platforms.Add(on);
            button1.Setters.Add(new Setter { Property = View.MarginProperty, Value = onPlatform });
            this.Resources.Add("ActionButtonStyle", button1);
        }
    }
}
