/*
 * Builds the ID list page in code: a three-row grid with a header (back button, title, selected
 * talk group), a horizontally scrolling strip of four tabs, and four list views. CreateTab and
 * CreateIdList build the repeated pieces and wire their tap and selection events to handlers
 * elsewhere in the partial class. Every color is resolved by key through LookupColor.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using System;
using System.Runtime.CompilerServices;
using IpRadio.CustomControl;

namespace IpRadio.Views
{
    public partial class IdlistPage : ContentPage
    {
        private AbsoluteLayout absoluteLayout;
        private StackLayout ReturnButton;
        private CustomLabel IdlistTitle;
        private BoxView dalbezaBoxView;
        private CustomLabel TalkGroupName;
        private ScrollView ScrollView1;
        private StackLayout allLayout;
        private CustomLabel allButton;
        private BoxView allunderBar;
        private StackLayout indiLayout;
        private CustomLabel indiButton;
        private BoxView indiunderBar;
        private StackLayout groupLayout;
        private CustomLabel groupButton;
        private BoxView groupunderBar;
        private StackLayout telLayout;
        private CustomLabel telButton;
        private BoxView telunderBar;
        private ListView AllList;
        private ListView IndiList;
        private ListView GroupList;
        private ListView TelList;

        /// <summary>
        /// Header and tab rows size to their content, and the list row takes the rest. The absolute
        /// layout has no row set, so it sits in row 0 beneath the header. All four lists share
        /// listGrid's single cell and overlap, since none is hidden here.
        /// </summary>
        private void InitializeComponent()
        {
            var buttonStyle = new Style(typeof(ImageButton));
            buttonStyle.Setters.Add(new Setter { Property = ImageButton.BorderColorProperty, Value = Color.Transparent });
            buttonStyle.Setters.Add(new Setter { Property = ImageButton.BorderWidthProperty, Value = 0d });
            buttonStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent });
            Resources = new ResourceDictionary { { "buttonStyle", buttonStyle } };

            SetValue(Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, true);
            Visual = VisualMarker.Material;
            Padding = Device.RuntimePlatform == Device.iOS ? new Thickness(0, 22, 0, 0) : new Thickness(0);

            var rootGrid = new Grid
            {
                BackgroundColor = LookupColor("CmnBackBlack"),
                RowSpacing = 0
            };
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            absoluteLayout = new AbsoluteLayout();
            rootGrid.Children.Add(absoluteLayout);

            // Header: back button, title and selected talk group
            ReturnButton = new StackLayout
            {
                Padding = new Thickness(0, 10, 15, 10),
                HorizontalOptions = LayoutOptions.Start
            };
            var returnTap = new TapGestureRecognizer();
            returnTap.Tapped += OnMenuButtonClick;
            ReturnButton.GestureRecognizers.Add(returnTap);
            ReturnButton.Children.Add(new TintImage
            {
                Source = "return_menu.png",
                TintColor = LookupColor("CmnSelect")
            });

            IdlistTitle = new CustomLabel
            {
                Text = IpRadio.Properties.Resources.IDS_IDLIST_LABEL_ID_LIST,
                TextColor = LookupColor("CmnTitleText"),
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 10)
            };

            var titleGrid = new Grid
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness(10, 0)
            };
            titleGrid.Children.Add(ReturnButton);
            titleGrid.Children.Add(IdlistTitle);

            dalbezaBoxView = new BoxView
            {
                Color = LookupColor("CmnTitleLine"),
                HeightRequest = 4
            };
            var titleLineLayout = new StackLayout { Padding = new Thickness(0, 5, 0, 0) };
            titleLineLayout.Children.Add(dalbezaBoxView);

            var titleLayout = new StackLayout { Spacing = 0 };
            titleLayout.Children.Add(titleGrid);
            titleLayout.Children.Add(titleLineLayout);

            TalkGroupName = new CustomLabel
            {
                Text = IpRadio.Properties.Resources.IDS_IDLIST_LABEL_NONE,
                TextColor = LookupColor("IdlistTgSelextText"),
                HorizontalOptions = LayoutOptions.EndAndExpand
            };

            var talkGroupLayout = new StackLayout
            {
                Padding = new Thickness(10, 10),
                Orientation = StackOrientation.Vertical,
                BackgroundColor = LookupColor("IdlistBack")
            };
            talkGroupLayout.Children.Add(new CustomLabel
            {
                Text = IpRadio.Properties.Resources.IDS_IDLIST_LABEL_SEL_TALKGROUP,
                TextColor = LookupColor("IdlistTgText"),
                HorizontalOptions = LayoutOptions.Start
            });
            talkGroupLayout.Children.Add(TalkGroupName);
            talkGroupLayout.Children.Add(new BoxView
            {
                Color = LookupColor("IdlistSeparateLine"),
                HeightRequest = 1
            });

            var headerLayout = new StackLayout();
            Grid.SetRow(headerLayout, 0);
            headerLayout.Children.Add(titleLayout);
            headerLayout.Children.Add(talkGroupLayout);
            rootGrid.Children.Add(headerLayout);

            // Tabs
            allLayout = CreateTab(IpRadio.Properties.Resources.IDS_IDLIST_LABEL_ALL, OnallButtonClicked, out allButton, out allunderBar);
            indiLayout = CreateTab(IpRadio.Properties.Resources.IDS_IDLIST_LABEL_INDI, OnindiButtonClicked, out indiButton, out indiunderBar);
            groupLayout = CreateTab(IpRadio.Properties.Resources.IDS_IDLIST_LABEL_GROUP, OngroupButtonClicked, out groupButton, out groupunderBar);
            telLayout = CreateTab(IpRadio.Properties.Resources.IDS_IDLIST_LABEL_TEL, OntelButtonClicked, out telButton, out telunderBar);

            var tabLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            tabLayout.Children.Add(allLayout);
            tabLayout.Children.Add(indiLayout);
            tabLayout.Children.Add(groupLayout);
            tabLayout.Children.Add(telLayout);

            ScrollView1 = new ScrollView
            {
                Orientation = ScrollOrientation.Horizontal,
                BackgroundColor = LookupColor("HistoryTabBack"),
                Content = tabLayout
            };
            Grid.SetRow(ScrollView1, 1);
            rootGrid.Children.Add(ScrollView1);

            // Lists
            var listGrid = new Grid();
            Grid.SetRow(listGrid, 2);

            AllList = CreateIdList();
            AllList.ItemTemplate = new DataTemplate(CreateIdlistCell);
            listGrid.Children.Add(AllList);

            IndiList = CreateIdList();
            IndiList.ItemTemplate = new DataTemplate(CreateIdlistCell);
            listGrid.Children.Add(IndiList);

            GroupList = CreateIdList();
            GroupList.ItemTemplate = new DataTemplate(CreateIdlistCell);
            listGrid.Children.Add(GroupList);

            TelList = CreateIdList();
            TelList.ItemTemplate = new DataTemplate(CreateIdlistCell);
            listGrid.Children.Add(TelList);

            rootGrid.Children.Add(listGrid);

            Content = rootGrid;
        }

        /// <summary>
        /// Returns the tappable tab container and hands back its label and underline through out
        /// parameters, so the caller can keep them in fields.
        /// </summary>
        private StackLayout CreateTab(string text, EventHandler tapped, out CustomLabel label, out BoxView underBar)
        {
            var layout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            var tap = new TapGestureRecognizer();
            tap.Tapped += tapped;
            layout.GestureRecognizers.Add(tap);

            label = new CustomLabel
            {
                HorizontalOptions = LayoutOptions.Center,
                Text = text,
                Margin = new Thickness(15, 10, 15, 0),
                TextColor = LookupColor("HistoryTabText")
            };
            layout.Children.Add(label);

            underBar = new BoxView
            {
                Color = LookupColor("HistoryTabSelect"),
                HeightRequest = 3,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0, 0, 0, 5)
            };
            layout.Children.Add(underBar);

            return layout;
        }

        private ListView CreateIdList()
        {
            var list = new ListView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = LookupColor("CmnBody"),
                HasUnevenRows = true,
                SeparatorColor = LookupColor("MenuSeparateLine")
            };
            // All four lists share this selection handler.
            list.ItemSelected += OnIdListTapped;
            return list;
        }

        /// <summary>
        /// The page resources hold only buttonStyle, so color keys fall through to the application
        /// resources. A key missing there throws, and a value that is not a Color fails the cast.
        /// </summary>
        private Color LookupColor(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out object value))
            {
                return (Color)value;
            }
            return (Color)Application.Current.Resources[key];
        }
    }
}
