/*
 * Builds the message page in code: a three-row grid with the header, a scrolling body and the
 * footer tabs. The controls that other partial parts of the page update are kept in fields. Tap,
 * size and picker handlers are wired as each control is created.
 */
using System;
using IpRadio.CustomControl;
using Xamarin.Forms;

namespace IpRadio.Views
{
    public partial class MessagePage : ContentPage
    {
        /// <summary>
        /// These fields are the only handles other code has to the controls built below.
        /// </summary>
        private AbsoluteLayout absoluteLayout;
        private StackLayout ReturnButton, upperlabel, LabelSize, Display, ButtonFrame, lowerlabel;
        private CustomLabel MessageTitle, displaySend, displayRecv, displayMute, IdlistText, HistoryText, voiceLabel, messageLabel;
        private TintImage SpeakerPhoneButton, displayImage, sendImage, sendGaugeImage, recvImage, IdlistButtonImage, HistoryButtonImage;
        private BoxView dalbezaBoxView;
        private MarqueeLabel displayMessage;
        private Image recvGaugeImage;
        private Frame IdlistButton, HistoryButton;
        private CustomPicker MessagePicker;
        private PttButton msgButton;

        private void InitializeComponent()
        {
            // page resources
            var buttonStyle = new Style(typeof(ImageButton));
            buttonStyle.Setters.Add(new Setter { Property = ImageButton.BorderColorProperty, Value = Color.Transparent });
            buttonStyle.Setters.Add(new Setter { Property = ImageButton.BorderWidthProperty, Value = 0d });
            buttonStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent });
            Resources = new ResourceDictionary();
            Resources.Add("buttonStyle", buttonStyle);

            SetValue(Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, true);
            Visual = VisualMarker.Material;
            Padding = Device.RuntimePlatform == Device.iOS ? new Thickness(0, 22, 0, 0) : default(Thickness);

            var rootGrid = new Grid
            {
                BackgroundColor = GetResourceColor("CmnBackBlack"),
                RowSpacing = 0
            };
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            absoluteLayout = new AbsoluteLayout();
            rootGrid.Children.Add(absoluteLayout);

            // header
            var menuImage = new TintImage
            {
                Source = "menu.png",
                TintColor = GetResourceColor("CmnSelect")
            };
            ReturnButton = new StackLayout
            {
                Padding = new Thickness(0, 10, 15, 10),
                HorizontalOptions = LayoutOptions.Start
            };
            AddTapHandler(ReturnButton, OnMenuButtonClick);
            ReturnButton.Children.Add(menuImage);

            MessageTitle = new CustomLabel
            {
                Text = IpRadio.Properties.Resources.IDS_MESSAGE_LABEL_MESSAGE,
                TextColor = GetResourceColor("CmnTitleText"),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 10)
            };
            MessageTitle.FontSize = Device.GetNamedSize(NamedSize.Large, MessageTitle);
            var titleLayout = new StackLayout { HorizontalOptions = LayoutOptions.CenterAndExpand };
            titleLayout.SizeChanged += TitleSize;
            titleLayout.Children.Add(MessageTitle);

            SpeakerPhoneButton = new TintImage { Source = "speaker" };
            var speakerLayout = new StackLayout
            {
                Padding = new Thickness(15, 10, 0, 10),
                HorizontalOptions = LayoutOptions.End
            };
            AddTapHandler(speakerLayout, OnSpeakerPhoneButtonTapped);
            speakerLayout.Children.Add(SpeakerPhoneButton);

            var headerGrid = new Grid
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness(10, 0)
            };
            headerGrid.Children.Add(ReturnButton);
            headerGrid.Children.Add(titleLayout);
            headerGrid.Children.Add(speakerLayout);

            dalbezaBoxView = new BoxView
            {
                Color = GetResourceColor("CmnTitleLine"),
                HeightRequest = 4
            };
            var titleLineLayout = new StackLayout { Padding = new Thickness(0, 5, 0, 0) };
            titleLineLayout.Children.Add(dalbezaBoxView);

            var headerLayout = new StackLayout { Spacing = 0 };
            headerLayout.Children.Add(headerGrid);
            headerLayout.Children.Add(titleLineLayout);

            upperlabel = new StackLayout();
            Grid.SetRow(upperlabel, 0);
            upperlabel.Children.Add(headerLayout);
            rootGrid.Children.Add(upperlabel);

            // display panel
            displaySend = new CustomLabel
            {
                Text = " ",
                TextColor = GetResourceColor("MainDisplayText"),
                LineBreakMode = LineBreakMode.TailTruncation
            };
            displayImage = new TintImage
            {
                TintColor = GetResourceColor("MainCalltypeIcon"),
                Source = " ",
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            var sendRow = new StackLayout { Orientation = StackOrientation.Horizontal };
            Grid.SetRow(sendRow, 0);
            sendRow.Children.Add(displaySend);
            sendRow.Children.Add(displayImage);

            displayRecv = new CustomLabel
            {
                Text = " ",
                TextColor = GetResourceColor("MainDisplayText"),
                LineBreakMode = LineBreakMode.TailTruncation,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            displayMute = new CustomLabel
            {
                Text = IpRadio.Properties.Resources.IDS_MAIN_LABEL_MUTE,
                TextColor = GetResourceColor("MainDisplayText"),
                HorizontalTextAlignment = TextAlignment.End,
                LineBreakMode = LineBreakMode.NoWrap,
                Margin = new Thickness(0),
                IsVisible = true,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            var recvRow = new Grid { VerticalOptions = LayoutOptions.Center };
            Grid.SetRow(recvRow, 1);
            recvRow.Children.Add(displayRecv);
            recvRow.Children.Add(displayMute);

            displayMessage = new MarqueeLabel
            {
                Text = " ",
                TextColor = GetResourceColor("MainDisplayText"),
                LineBreakMode = LineBreakMode.NoWrap,
                HorizontalOptions = LayoutOptions.Start
            };
            displayMessage.SetValue(MarqueeLabel.SpeedProperty, 250);
            displayMessage.SetValue(MarqueeLabel.PauseProperty, 6);
            LabelSize = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetRow(LabelSize, 2);
            LabelSize.Children.Add(displayMessage);

            sendImage = new TintImage
            {
                TintColor = Color.Transparent,
                Source = "send.png",
                HorizontalOptions = LayoutOptions.Start,
                Scale = 0.8
            };
            sendGaugeImage = new TintImage
            {
                Source = "level0.png",
                TintColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            sendGaugeImage.SizeChanged += sendLevelSize;
            var sendLevelRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            Grid.SetRow(sendLevelRow, 3);
            sendLevelRow.Children.Add(sendImage);
            sendLevelRow.Children.Add(sendGaugeImage);

            recvImage = new TintImage
            {
                TintColor = GetResourceColor("MainVolIcon"),
                Source = "recv.png",
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Scale = 0.8
            };
            recvGaugeImage = new Image
            {
                Source = "level0.png",
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            recvGaugeImage.SizeChanged += recvLevelSize;
            var recvLevelRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            Grid.SetRow(recvLevelRow, 4);
            recvLevelRow.Children.Add(recvImage);
            recvLevelRow.Children.Add(recvGaugeImage);

            var displayGrid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            for (var row = 0; row < 5; row++)
            {
                displayGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            }
            displayGrid.Children.Add(sendRow);
            displayGrid.Children.Add(recvRow);
            displayGrid.Children.Add(LabelSize);
            displayGrid.Children.Add(sendLevelRow);
            displayGrid.Children.Add(recvLevelRow);

            var displayFrame = new Frame
            {
                BackgroundColor = Color.White,
                Padding = new Thickness(20, 10, 20, 10),
                Content = displayGrid
            };
            Display = new StackLayout { Padding = new Thickness(1, 1, 1, 5) };
            Display.SizeChanged += DisplaySize;
            Display.Children.Add(displayFrame);

            // destination / history buttons
            IdlistButtonImage = new TintImage
            {
                Source = "idlist.png",
                HorizontalOptions = LayoutOptions.Center,
                TintColor = GetResourceColor("MainBtnOn"),
                Margin = new Thickness(0, 0)
            };
            IdlistButton = new Frame
            {
                BackgroundColor = GetResourceColor("CmnBody"),
                BorderColor = GetResourceColor("MainBtnOn"),
                HorizontalOptions = LayoutOptions.Start,
                Content = IdlistButtonImage
            };
            IdlistText = new CustomLabel
            {
                Text = IpRadio.Properties.Resources.IDS_MAIN_LABEL_ID_LIST,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = GetResourceColor("MainBtnText"),
                Margin = new Thickness(0)
            };
            IdlistText.FontSize = Device.GetNamedSize(NamedSize.Micro, IdlistText);
            var idlistLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Start,
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(0, 0, 15, 0),
                Padding = new Thickness(0)
            };
            AddTapHandler(idlistLayout, OndestinationButtonClicked);
            idlistLayout.Children.Add(IdlistButton);
            idlistLayout.Children.Add(IdlistText);

            HistoryButtonImage = new TintImage
            {
                Source = "history.png",
                HorizontalOptions = LayoutOptions.StartAndExpand,
                TintColor = GetResourceColor("MainBtnOn")
            };
            HistoryButton = new Frame
            {
                BackgroundColor = GetResourceColor("CmnBody"),
                BorderColor = GetResourceColor("MainBtnOn"),
                HorizontalOptions = LayoutOptions.Start,
                Content = HistoryButtonImage
            };
            HistoryText = new CustomLabel
            {
                Text = IpRadio.Properties.Resources.IDS_HISTORY_LABEL_LOG,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = GetResourceColor("MainBtnText"),
                Margin = new Thickness(0)
            };
            HistoryText.FontSize = Device.GetNamedSize(NamedSize.Micro, HistoryText);
            var historyLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(0),
                Padding = new Thickness(0)
            };
            AddTapHandler(historyLayout, OnHistoryButtonClicked);
            historyLayout.Children.Add(HistoryButton);
            historyLayout.Children.Add(HistoryText);

            ButtonFrame = new StackLayout
            {
                Padding = new Thickness(15, 0, 15, 5),
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            ButtonFrame.SizeChanged += ButtonFrameSize;
            ButtonFrame.Children.Add(idlistLayout);
            ButtonFrame.Children.Add(historyLayout);
            ButtonFrame.Children.Add(new StackLayout { HorizontalOptions = LayoutOptions.StartAndExpand });
            ButtonFrame.Children.Add(new StackLayout { HorizontalOptions = LayoutOptions.StartAndExpand });

            // message selection
            var messageCaption = new CustomLabel
            {
                Text = IpRadio.Properties.Resources.IDS_MESSAGE_LABEL_MESSAGE,
                TextColor = GetResourceColor("MsgMsgTitle"),
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            var messageCaptionLayout = new StackLayout { Padding = new Thickness(15, 20, 15, 0) };
            messageCaptionLayout.Children.Add(messageCaption);

            MessagePicker = new CustomPicker
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = GetResourceColor("MsgTextBox"),
                Title = IpRadio.Properties.Resources.IDS_MESSAGE_LABEL_SELECT_MESSAGE,
                TitleColor = GetResourceColor("MsgTextNone"),
                TextColor = GetResourceColor("MsgText"),
                Visual = VisualMarker.Default,
                Margin = new Thickness(0)
            };
            MessagePicker.SelectedIndexChanged += MsgPickerChanged;
            MessagePicker.Focused += MessagePikerFocused;

            msgButton = new PttButton
            {
                Source = "MsgNoregButton_disable.png",
                IsVisible = true,
                HorizontalOptions = LayoutOptions.Start,
                Aspect = Aspect.AspectFit,
                Margin = new Thickness(0)
            };
            msgButton.SetValue(PttButton.DisableScrollProperty, true);
            msgButton.Pressed += OnSendButtonPressed;
            msgButton.Released += OnSendButtonReleased;
            msgButton.Canceled += OnSendButtonCanceled;

            var messageSendLayout = new StackLayout
            {
                Padding = new Thickness(15, 0, 15, 20),
                Orientation = StackOrientation.Horizontal
            };
            messageSendLayout.SizeChanged += MessagePickerSize;
            messageSendLayout.Children.Add(MessagePicker);
            messageSendLayout.Children.Add(msgButton);

            var bodyLayout = new StackLayout { BackgroundColor = GetResourceColor("CmnBody") };
            bodyLayout.Children.Add(Display);
            bodyLayout.Children.Add(ButtonFrame);
            bodyLayout.Children.Add(messageCaptionLayout);
            bodyLayout.Children.Add(messageSendLayout);

            var bodyScroll = new ScrollView { Content = bodyLayout };
            Grid.SetRow(bodyScroll, 1);
            rootGrid.Children.Add(bodyScroll);

            // footer tabs
            var voiceImage = new TintImage
            {
                Source = "voice.png",
                TintColor = GetResourceColor("CmnUnselected"),
                IsEnabled = false,
                HeightRequest = 23,
                HorizontalOptions = LayoutOptions.Center
            };
            voiceLabel = new CustomLabel
            {
                Text = IpRadio.Properties.Resources.IDS_SELECT_LABEL_VOICE,
                TextColor = GetResourceColor("CmnUnselected"),
                HorizontalOptions = LayoutOptions.Center
            };
            voiceLabel.FontSize = Device.GetNamedSize(NamedSize.Micro, voiceLabel);
            var voiceTab = new StackLayout
            {
                Padding = new Thickness(0),
                Spacing = 0,
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            AddTapHandler(voiceTab, OnVoiceButtonClicked);
            voiceTab.Children.Add(voiceImage);
            voiceTab.Children.Add(voiceLabel);

            var messageImage = new TintImage
            {
                Source = "message.png",
                TintColor = GetResourceColor("CmnSelect"),
                IsEnabled = true,
                HeightRequest = 23,
                HorizontalOptions = LayoutOptions.Center
            };
            messageLabel = new CustomLabel
            {
                Text = IpRadio.Properties.Resources.IDS_SELECT_LABEL_MESSAGE,
                TextColor = GetResourceColor("CmnSelect"),
                HorizontalOptions = LayoutOptions.Center
            };
            messageLabel.FontSize = Device.GetNamedSize(NamedSize.Micro, messageLabel);
            var messageTab = new StackLayout
            {
                Spacing = 0,
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            AddTapHandler(messageTab, OnMessageButtonClicked);
            messageTab.Children.Add(messageImage);
            messageTab.Children.Add(messageLabel);

            var tabLayout = new StackLayout
            {
                Spacing = 20,
                Padding = new Thickness(0, 5),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal
            };
            tabLayout.Children.Add(voiceTab);
            tabLayout.Children.Add(messageTab);

            lowerlabel = new StackLayout
            {
                BackgroundColor = GetResourceColor("CmnBackBlack"),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetRow(lowerlabel, 2);
            lowerlabel.Children.Add(tabLayout);
            rootGrid.Children.Add(lowerlabel);

            Content = rootGrid;
        }

        /// <summary>
        /// Gets a color from the application resources
        /// </summary>
        /// <param name="key">resource key</param>
        private static Color GetResourceColor(string key)
        {
            // The cast expects the key to hold a Color.
            return (Color)Application.Current.Resources[key];
        }

        /// <summary>
        /// Adds a tap handler to a view
        /// </summary>
        /// <param name="view">target view</param>
        /// <param name="handler">tap handler</param>
        private static void AddTapHandler(View view, EventHandler handler)
        {
            // Each call adds a new recognizer, so calling it twice on one view runs the handler
            // twice per tap.
            var tap = new TapGestureRecognizer();
            tap.Tapped += handler;
            view.GestureRecognizers.Add(tap);
        }
    }
}
