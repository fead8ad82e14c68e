/*
 * Registers the app's shared colors, styles, converters and drawer template as resources.
 */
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

            var menuTextColorConverter = new MenuColorConverter();
            menuTextColorConverter.TrueColor = activeButtonTextColor;
            menuTextColorConverter.FalseColor = buttonTextColor;
            this.Resources.Add("colorActiveText", menuTextColorConverter);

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

            var pickerStyle = new Style(typeof(Picker));
            pickerStyle.Setters.Add(new Setter { Property = Picker.TextColorProperty, Value = lightTextColor });
            pickerStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = textboxBackground });
            this.Resources.Add("PickerStyle", pickerStyle);

            var titleLabelStyle = new Style(typeof(Label));
            titleLabelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = lightTextColor });
            titleLabelStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 20d });
            titleLabelStyle.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
            titleLabelStyle.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });
            titleLabelStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0, 30) });
            this.Resources.Add("TitleLabelStyle", titleLabelStyle);

            var largeLabelStyle = new Style(typeof(Label));
            largeLabelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = lightTextColor });
            largeLabelStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 20d });
            largeLabelStyle.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
            largeLabelStyle.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });
            largeLabelStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0, 5) });
            this.Resources.Add("LargeLabelStyle", largeLabelStyle);

            var mediumLabelStyle = new Style(typeof(Label));
            mediumLabelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = lightTextColor });
            mediumLabelStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 12d });
            mediumLabelStyle.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });
            mediumLabelStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0, 5) });
            this.Resources.Add("MediumLabelStyle", mediumLabelStyle);

            var actionButtonStyle = new Style(typeof(RadButton));
            actionButtonStyle.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = lightTextColor });
            actionButtonStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = darkThemeColor });
            actionButtonStyle.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 14d });
            actionButtonStyle.Setters.Add(new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold });
            actionButtonStyle.Setters.Add(new Setter { Property = RadButton.VerticalContentAlignmentProperty, Value = TextAlignment.Center });
            actionButtonStyle.Setters.Add(new Setter { Property = RadButton.HorizontalContentAlignmentProperty, Value = TextAlignment.Center });
            actionButtonStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 48d });
            var on = new On();
            on.Platform = new List<string>(1) { "UWP" };
            on.Value = "0,0,0,16";
            var onPlatform = new OnPlatform<Thickness>();
            onPlatform.Platforms.Add(on);
            actionButtonStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = onPlatform });
            this.Resources.Add("ActionButtonStyle", actionButtonStyle);
        }
    }
}
