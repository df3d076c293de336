/*
 * A Xamarin.Forms page whose XAML is loaded in the constructor, plus a builder for list rows. Each
 * row is a ViewCell showing a bound Name and Number stacked on the left and a tinted icon bound to
 * Iconimage on the right. All colours come from resource keys, looked up first in the page's
 * resources and then in the application's.
 */
using System.Collections.Generic;

using IpRadio.CustomControl;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace IpRadio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IdlistPage : ContentPage
    {
        public IdlistPage()
        {
            // This loads the page's XAML-defined Resources, so it must run before CreateIdlistCell
            // reads colours from them.
            InitializeComponent();
        }

        private ViewCell CreateIdlistCell()
        {
            // The bindings resolve against each cell's BindingContext, so list items are expected
            // to expose Name, Number and Iconimage properties.
            var nameLabel = new CustomLabel
            {
                TextColor = (Color)FindStaticResource("MenuSettingText")
            };
            nameLabel.SetBinding(Label.TextProperty, "Name");

            var numberLabel = new CustomLabel
            {
                TextColor = (Color)FindStaticResource("CmnBackBlack")
            };
            numberLabel.SetBinding(Label.TextProperty, "Number");

            var textStack = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(15, 0, 0, 0)
            };
            textStack.Children.Add(nameLabel);
            textStack.Children.Add(numberLabel);

            // EndAndExpand pushes the icon to the row's right edge. Its 15-unit right margin
            // mirrors the text stack's 15-unit left margin.
            var callTypeIcon = new TintImage
            {
                TintColor = (Color)FindStaticResource("MainCalltypeIcon"),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Margin = new Thickness(0, 0, 15, 0)
            };
            callTypeIcon.SetBinding(Image.SourceProperty, "Iconimage");

            var rowStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(0, 5, 0, 3)
            };
            rowStack.Children.Add(textStack);
            rowStack.Children.Add(callTypeIcon);

            var idlistTab = new StackLayout
            {
                StyleId = "idlistTab",
                BackgroundColor = (Color)FindStaticResource("CmnBackWhite"),
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            idlistTab.Children.Add(rowStack);

            return new ViewCell { View = idlistTab };
        }

        /// <summary>
        /// A key in the page's dictionary takes precedence over one in the application's. If
        /// neither has it, KeyNotFoundException is thrown, so a missing colour key fails while a
        /// cell is being built.
        /// </summary>
        private object FindStaticResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            throw new KeyNotFoundException($"StaticResource not found for key {key}");
        }
    }
}
