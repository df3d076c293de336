/*
 * Builds the log screen in code: a title bar with a return button, a horizontally scrolling strip
 * of seven tabs, and seven ListViews stacked in one grid cell. Each tab's tap handler shows its
 * own list and hides the other six, sets the title text, calls App.DispatcherCtrl.AddHistory with
 * its HistoryTypes value, and binds the result newest first. Every list shares one selection
 * handler: a recording entry starts playback and keeps the page open, and any other entry pops the
 * page. Colors are looked up in the page dictionary first, then in the application dictionary.
 */
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using Xamarin.Forms.Xaml;
using IpRadio;
using IpRadio.Dispatcher;
using IpRadio.CustomControl;


using Newtonsoft.Json;

namespace IpRadio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    /// <summary>
    /// 履歴画面。
    /// </summary>
    public partial class HistoryPage : ContentPage
    {
        /// <summary>
        /// Controls are created in InitializeComponent and kept as fields so the tab handlers can
        /// retitle the page and switch lists; each tab keeps its StackLayout, its caption label and
        /// its bar from CreateHistoryTab.
        /// </summary>
        private AbsoluteLayout absoluteLayout;
        private StackLayout ReturnButton;
        private CustomLabel HistoryTitle;
        private BoxView dalbezaBoxView;
        private ScrollView ScrollView1;
        private StackLayout sendHistory;
        private CustomLabel sendButton;
        private BoxView sendBar;
        private StackLayout recvHistory;
        private CustomLabel recvButton;
        private BoxView recvBar;
        private StackLayout sendMsgHistory;
        private CustomLabel sendMsgButton;
        private BoxView sendMsgBar;
        private StackLayout recvMsgHistory;
        private CustomLabel recvMsgButton;
        private BoxView recvMsgBar;
        private StackLayout sendTelHistory;
        private CustomLabel sendTelButton;
        private BoxView sendTelBar;
        private StackLayout recvTelHistory;
        private CustomLabel recvTelButton;
        private BoxView recvTelBar;
        private StackLayout recordHistory;
        private CustomLabel recordButton;
        private BoxView recordBar;
        /// <summary>
        /// All seven lists go into the same row-2 grid cell, so they overlap, and each tab handler
        /// leaves exactly one of them visible. InitializeComponent sets no visibility itself, so
        /// all seven stay visible at once until a tab handler runs.
        /// </summary>
        private ListView HistorySend;
        private ListView HistoryRecv;
        private ListView HistorySendMsg;
        private ListView HistoryRecvMsg;
        private ListView HistorySendTel;
        private ListView HistoryRecvTel;
        private ListView HistoryRecord;

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        public HistoryPage()
        {
            // Builds the whole page in code: a root grid with two auto-height rows (title, then
            // tab strip) and a star row that gives the lists the remaining height. The iOS
            // safe-area flag is set, and on iOS a 22-unit top padding is added. The title row
            // overlays the start-aligned return button and the centered title in one grid cell,
            // with a 4-unit line below them.
            InitializeComponent();
        }

        /// <summary>
        /// 画面レイアウトを生成する。
        /// </summary>
        private void InitializeComponent()
        {
            ResourceDictionary resources = new ResourceDictionary();
            resources.Add("DalbezaBackColor", Color.FromRgb(47, 48, 51));
            resources.Add("DalbezaLineColor", Color.FromRgb(253, 0, 4));
            Style buttonStyle = new Style(typeof(ImageButton));
            buttonStyle.Setters.Add(new Setter { Property = ImageButton.BorderColorProperty, Value = Color.Transparent });
            buttonStyle.Setters.Add(new Setter { Property = ImageButton.BorderWidthProperty, Value = 0d });
            buttonStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent });
            resources.Add("buttonStyle", buttonStyle);
            Resources = resources;

            SetValue(Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, true);
            Visual = VisualMarker.Material;
            Padding = (Device.RuntimePlatform == Device.iOS) ? new Thickness(0, 22, 0, 0) : new Thickness(0);

            Grid rootGrid = new Grid
            {
                BackgroundColor = (Color)GetStaticResource("CmnBackBlack"),
                RowSpacing = 0
            };
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            absoluteLayout = new AbsoluteLayout();
            rootGrid.Children.Add(absoluteLayout);

            // タイトル部
            ReturnButton = new StackLayout
            {
                Padding = new Thickness(0, 10, 15, 10),
                HorizontalOptions = LayoutOptions.Start
            };
            TapGestureRecognizer returnTap = new TapGestureRecognizer();
            returnTap.Tapped += OnMenuButtonClick;
            ReturnButton.GestureRecognizers.Add(returnTap);
            ReturnButton.Children.Add(new TintImage
            {
                Source = "return_menu.png",
                TintColor = (Color)GetStaticResource("CmnSelect")
            });

            HistoryTitle = new CustomLabel
            {
                Text = IpRadio.Properties.Resources.IDS_HISTORY_LABEL_LOG,
                TextColor = (Color)GetStaticResource("CmnTitleText"),
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(CustomLabel)),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 10)
            };

            Grid titleGrid = new Grid
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness(10, 0)
            };
            titleGrid.Children.Add(ReturnButton);
            titleGrid.Children.Add(HistoryTitle);

            dalbezaBoxView = new BoxView
            {
                Color = (Color)GetStaticResource("CmnTitleLine"),
                HeightRequest = 4
            };
            StackLayout titleLine = new StackLayout { Padding = new Thickness(0, 5, 0, 0) };
            titleLine.Children.Add(dalbezaBoxView);

            StackLayout titleInner = new StackLayout { Spacing = 0 };
            titleInner.Children.Add(titleGrid);
            titleInner.Children.Add(titleLine);

            StackLayout titleArea = new StackLayout();
            Grid.SetRow(titleArea, 0);
            titleArea.Children.Add(titleInner);
            rootGrid.Children.Add(titleArea);

            // タブ部
            ScrollView1 = new ScrollView
            {
                Orientation = ScrollOrientation.Horizontal,
                BackgroundColor = (Color)GetStaticResource("HistoryTabBack")
            };
            Grid.SetRow(ScrollView1, 1);

            StackLayout tabs = new StackLayout { Orientation = StackOrientation.Horizontal };
            sendHistory = CreateHistoryTab(IpRadio.Properties.Resources.IDS_HISTORY_LABEL_TX_LOG, OnsendButtonClicked, LayoutOptions.CenterAndExpand, out sendButton, out sendBar);
            tabs.Children.Add(sendHistory);
            recvHistory = CreateHistoryTab(IpRadio.Properties.Resources.IDS_HISTORY_LABEL_RX_LOG, OnrecvButtonClicked, LayoutOptions.CenterAndExpand, out recvButton, out recvBar);
            tabs.Children.Add(recvHistory);
            sendMsgHistory = CreateHistoryTab(IpRadio.Properties.Resources.IDS_HISTORY_LABEL_TX_MSG_LOG, OnsendMsgButtonClicked, LayoutOptions.CenterAndExpand, out sendMsgButton, out sendMsgBar);
            tabs.Children.Add(sendMsgHistory);
            recvMsgHistory = CreateHistoryTab(IpRadio.Properties.Resources.IDS_HISTORY_LABEL_RX_MSG_LOG, OnrecvMsgButtonClicked, LayoutOptions.CenterAndExpand, out recvMsgButton, out recvMsgBar);
            tabs.Children.Add(recvMsgHistory);
            sendTelHistory = CreateHistoryTab(IpRadio.Properties.Resources.IDS_HISTORY_LABEL_TX_CALL_LOG, OnsendTelButtonClicked, LayoutOptions.CenterAndExpand, out sendTelButton, out sendTelBar);
            tabs.Children.Add(sendTelHistory);
            recvTelHistory = CreateHistoryTab(IpRadio.Properties.Resources.IDS_HISTORY_LABEL_RX_CALL_LOG, OnrecvTelButtonClicked, LayoutOptions.CenterAndExpand, out recvTelButton, out recvTelBar);
            tabs.Children.Add(recvTelHistory);
            recordHistory = CreateHistoryTab(IpRadio.Properties.Resources.IDS_HISTORY_LABEL_RECORDING_LOG, OnrecordButtonClicked, LayoutOptions.EndAndExpand, out recordButton, out recordBar);
            tabs.Children.Add(recordHistory);

            ScrollView1.Content = tabs;
            rootGrid.Children.Add(ScrollView1);

            // 履歴一覧部
            Grid listGrid = new Grid();
            Grid.SetRow(listGrid, 2);

            HistorySend = CreateHistoryList();
            SetItemTemplate(HistorySend, listGrid, rootGrid, values => LoadHistoryItemTemplate);
            listGrid.Children.Add(HistorySend);

            HistoryRecv = CreateHistoryList();
            SetItemTemplate(HistoryRecv, listGrid, rootGrid, values => LoadHistoryItemTemplate);
            listGrid.Children.Add(HistoryRecv);

            HistorySendMsg = CreateHistoryList();
            SetItemTemplate(HistorySendMsg, listGrid, rootGrid, values => LoadHistoryItemTemplate);
            listGrid.Children.Add(HistorySendMsg);

            HistoryRecvMsg = CreateHistoryList();
            SetItemTemplate(HistoryRecvMsg, listGrid, rootGrid, values => LoadHistoryItemTemplate);
            listGrid.Children.Add(HistoryRecvMsg);

            HistorySendTel = CreateHistoryList();
            SetItemTemplate(HistorySendTel, listGrid, rootGrid, values => LoadHistoryItemTemplate);
            listGrid.Children.Add(HistorySendTel);

            HistoryRecvTel = CreateHistoryList();
            SetItemTemplate(HistoryRecvTel, listGrid, rootGrid, values => LoadHistoryItemTemplate);
            listGrid.Children.Add(HistoryRecvTel);

            HistoryRecord = CreateHistoryList();
            SetItemTemplate(HistoryRecord, listGrid, rootGrid, values => LoadHistoryItemTemplate);
            listGrid.Children.Add(HistoryRecord);

            rootGrid.Children.Add(listGrid);

            Content = rootGrid;
        }

        /// <summary>
        /// 履歴タブを生成する。
        /// </summary>
        private StackLayout CreateHistoryTab(string text, EventHandler tapped, LayoutOptions horizontalOptions, out CustomLabel label, out BoxView bar)
        {
            // One tab is a vertical StackLayout with the caption above a 3-unit bar; the record
            // tab passes EndAndExpand, which pushes it to the end of the strip, and the others
            // pass CenterAndExpand.
            StackLayout tab = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = horizontalOptions
            };
            // The recognizer is attached to the whole StackLayout, so tapping either the caption
            // or the bar runs the handler.
            TapGestureRecognizer tap = new TapGestureRecognizer();
            tap.Tapped += tapped;
            tab.GestureRecognizers.Add(tap);

            label = new CustomLabel
            {
                HorizontalOptions = LayoutOptions.Center,
                Text = text,
                Margin = new Thickness(10, 10, 10, 0),
                TextColor = (Color)GetStaticResource("HistoryTabText")
            };
            bar = new BoxView
            {
                Color = (Color)GetStaticResource("HistoryTabSelect"),
                HeightRequest = 3,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0, 0, 0, 5)
            };
            tab.Children.Add(label);
            tab.Children.Add(bar);
            // The caller adds each returned tab to the horizontal strip, so the order of those
            // calls is the order on screen.
            return tab;
        }

        /// <summary>
        /// 履歴一覧を生成する。
        /// </summary>
        private ListView CreateHistoryList()
        {
            // HasUnevenRows lets each row take the height its template produces instead of one
            // fixed row height.
            ListView list = new ListView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = (Color)GetStaticResource("CmnBody"),
                HasUnevenRows = true
            };
            // Every list shares this handler, and it fires again when the handler clears the
            // selection itself; that is why the handler checks for a null item.
            list.ItemSelected += OnTurnbackButtonClicked;
            list.SeparatorColor = (Color)GetStaticResource("MenuSeparateLine");
            return list;
        }

        /// <summary>
        /// 履歴一覧の項目テンプレートを設定する。
        /// </summary>
        private void SetItemTemplate(ListView list, Grid listGrid, Grid rootGrid, Func<object[], Func<object>> createLoader)
        {
            // The loader factory receives an array holding the template, the list, the list grid,
            // the root grid and the page. Each caller here ignores that array and returns
            // LoadHistoryItemTemplate, so all seven lists build their rows with the same method.
            DataTemplate template = new DataTemplate();
            ((Xamarin.Forms.Internals.IDataTemplate)template).LoadTemplate = createLoader(new object[] { template, list, listGrid, rootGrid, this });
            // The ListView calls the template's LoadTemplate whenever it needs a new row view.
            list.ItemTemplate = template;
        }

        /// <summary>
        /// 画面またはアプリケーションのリソースを取得する。
        /// </summary>
        private object GetStaticResource(string key)
        {
            // The page-level Resources is checked first, so a key found there overrides the
            // application's value.
            if (Resources != null && Resources.TryGetValue(key, out object value))
            {
                return value;
            }
            // Otherwise the lookup falls back to the application dictionary. Its indexer throws
            // KeyNotFoundException when the key is absent there too, so every color key used by
            // this page must exist in one of the two dictionaries.
            return Application.Current.Resources[key];
        }


        /// <summary>
        /// 送信履歴ボタンクリック時の処理を行う。
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="args">引数</param>
        public async void OnSendHistoryButtonClicked(Object sender, EventArgs args)
        {

        }


        /// <summary>
        /// テーマ設定ボタン押下
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        public async void OnMenuButtonClick(Object sender, EventArgs args)
        {
            // Hands navigation to App.ReturnTransitionPage and touches neither the lists nor the
            // selection.
            App.ReturnTransitionPage();
        }

        /// <summary>
        /// 送信履歴ボタン押下
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        public async void OnsendButtonClicked(Object sender, EventArgs args)
        {
            // Only the tapped tab's list is made visible and the other six are hidden, because all
            // seven share one grid cell. The handlers below repeat this pattern, each with its own
            // list.
            HistoryRecv.IsVisible = false;
            HistorySend.IsVisible = true;
            HistorySendMsg.IsVisible = false;
            HistoryRecvMsg.IsVisible = false;
            HistorySendTel.IsVisible = false;
            HistoryRecvTel.IsVisible = false;
            HistoryRecord.IsVisible = false;
            // The send tab sets the same title the page starts with, IDS_HISTORY_LABEL_LOG, while
            // each other tab sets its own caption.
            HistoryTitle.Text = IpRadio.Properties.Resources.IDS_HISTORY_LABEL_LOG;

            // AddHistory is called on every tap, and the list is rebound from its result each
            // time.
            var vmView = App.DispatcherCtrl.AddHistory(HistoryTypes.Send);
            // Sorting by Time in descending order puts the newest entry first. ToArray takes a
            // fixed snapshot, so entries added later appear only after the tab is tapped again.
            HistorySend.ItemsSource = vmView.OrderByDescending(item => item.Time).ToArray();
            if (vmView.Count > 0)
            {
                // The height is 45 units per entry, so 12 entries give 540. With zero entries the
                // request is left untouched and keeps any height set by an earlier tap.
                HistorySend.HeightRequest = 45 * (double)vmView.Count;
            }
        }

        /// <summary>
        /// 受信履歴ボタン押下
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        public async void OnrecvButtonClicked(Object sender, EventArgs args)
        {
            // Same steps as the send tab, for the receive list and HistoryTypes.Recv.
            HistoryRecv.IsVisible = true;
            HistorySend.IsVisible = false;
            HistorySendMsg.IsVisible = false;
            HistoryRecvMsg.IsVisible = false;
            HistorySendTel.IsVisible = false;
            HistoryRecvTel.IsVisible = false;
            HistoryRecord.IsVisible = false;
            HistoryTitle.Text = IpRadio.Properties.Resources.IDS_HISTORY_LABEL_RX_LOG;

            var vmView = App.DispatcherCtrl.AddHistory(HistoryTypes.Recv);
            HistoryRecv.ItemsSource = vmView.OrderByDescending(item => item.Time).ToArray();
            if (vmView.Count > 0)
            {
                HistoryRecv.HeightRequest = 45 * (double)vmView.Count;
            }
        }

        /// <summary>
        /// 送信メッセージ履歴ボタン押下
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        public async void OnsendMsgButtonClicked(Object sender, EventArgs args)
        {
            // Same steps, for the sent-message list and HistoryTypes.SendMsg.
            HistoryRecv.IsVisible = false;
            HistorySend.IsVisible = false;
            HistorySendMsg.IsVisible = true;
            HistoryRecvMsg.IsVisible = false;
            HistorySendTel.IsVisible = false;
            HistoryRecvTel.IsVisible = false;
            HistoryRecord.IsVisible = false;
            HistoryTitle.Text = IpRadio.Properties.Resources.IDS_HISTORY_LABEL_TX_MSG_LOG;

            var vmView = App.DispatcherCtrl.AddHistory(HistoryTypes.SendMsg);
            HistorySendMsg.ItemsSource = vmView.OrderByDescending(item => item.Time).ToArray();
            if (vmView.Count > 0)
            {
                HistorySendMsg.HeightRequest = 45 * (double)vmView.Count;
            }
        }

        /// <summary>
        /// 受信メッセージ履歴ボタン押下
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        public async void OnrecvMsgButtonClicked(Object sender, EventArgs args)
        {
            // Same steps, for the received-message list and HistoryTypes.RecvMsg.
            HistoryRecv.IsVisible = false;
            HistorySend.IsVisible = false;
            HistorySendMsg.IsVisible = false;
            HistoryRecvMsg.IsVisible = true;
            HistorySendTel.IsVisible = false;
            HistoryRecvTel.IsVisible = false;
            HistoryRecord.IsVisible = false;
            HistoryTitle.Text = IpRadio.Properties.Resources.IDS_HISTORY_LABEL_RX_MSG_LOG;

            var vmView = App.DispatcherCtrl.AddHistory(HistoryTypes.RecvMsg);
            HistoryRecvMsg.ItemsSource = vmView.OrderByDescending(item => item.Time).ToArray();
            if (vmView.Count > 0)
            {
                HistoryRecvMsg.HeightRequest = 45 * (double)vmView.Count;
            }
        }

        /// <summary>
        /// 送信コールリスト履歴ボタン押下
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        public async void OnsendTelButtonClicked(Object sender, EventArgs args)
        {
            // Same steps, for the outgoing-call list and HistoryTypes.SendTel.
            HistoryRecv.IsVisible = false;
            HistorySend.IsVisible = false;
            HistorySendMsg.IsVisible = false;
            HistoryRecvMsg.IsVisible = false;
            HistorySendTel.IsVisible = true;
            HistoryRecvTel.IsVisible = false;
            HistoryRecord.IsVisible = false;
            HistoryTitle.Text = IpRadio.Properties.Resources.IDS_HISTORY_LABEL_TX_CALL_LOG;

            var vmView = App.DispatcherCtrl.AddHistory(HistoryTypes.SendTel);
            HistorySendTel.ItemsSource = vmView.OrderByDescending(item => item.Time).ToArray();
            if (vmView.Count > 0)
            {
                HistorySendTel.HeightRequest = 45 * (double)vmView.Count;
            }
        }

        /// <summary>
        /// 受信コールリスト履歴ボタン押下
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        public async void OnrecvTelButtonClicked(Object sender, EventArgs args)
        {
            // Same steps, for the incoming-call list and HistoryTypes.RecvTel.
            HistoryRecv.IsVisible = false;
            HistorySend.IsVisible = false;
            HistorySendMsg.IsVisible = false;
            HistoryRecvMsg.IsVisible = false;
            HistorySendTel.IsVisible = false;
            HistoryRecvTel.IsVisible = true;
            HistoryRecord.IsVisible = false;
            HistoryTitle.Text = IpRadio.Properties.Resources.IDS_HISTORY_LABEL_RX_CALL_LOG;

            var vmView = App.DispatcherCtrl.AddHistory(HistoryTypes.RecvTel);
            HistoryRecvTel.ItemsSource = vmView.OrderByDescending(item => item.Time).ToArray();
            if (vmView.Count > 0)
            {
                HistoryRecvTel.HeightRequest = 45 * (double)vmView.Count;
            }
        }

        /// <summary>
        /// 録音履歴ボタン押下
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        public async void OnrecordButtonClicked(Object sender, EventArgs args)
        {
            // Same steps, for the recording list and HistoryTypes.Record.
            HistoryRecv.IsVisible = false;
            HistorySend.IsVisible = false;
            HistorySendMsg.IsVisible = false;
            HistoryRecvMsg.IsVisible = false;
            HistorySendTel.IsVisible = false;
            HistoryRecvTel.IsVisible = false;
            HistoryRecord.IsVisible = true;
            HistoryTitle.Text = IpRadio.Properties.Resources.IDS_HISTORY_LABEL_RECORDING_LOG;

            // Entries bound here are the ones the selection handler plays in place instead of
            // leaving the page.
            var vmView = App.DispatcherCtrl.AddHistory(HistoryTypes.Record);
            HistoryRecord.ItemsSource = vmView.OrderByDescending(item => item.Time).ToArray();
            if (vmView.Count > 0)
            {
                HistoryRecord.HeightRequest = 45 * (double)vmView.Count;
            }
        }

        /// <summary>
        /// ホームに戻る
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        public async void OnTurnbackButtonClicked(Object sender, EventArgs args)
        {
            // 録音履歴はタップで再生し、ページに留まる (再タップで再生し直せるよう選択を外す)
            if (((SelectedItemChangedEventArgs)args).SelectedItem is HistoryItem item)
            {
                ((ListView)sender).SelectedItem = null;
                // Args is cast to SelectedItemChangedEventArgs, so this handler relies on being
                // wired to ItemSelected, as CreateHistoryList does. Only recording entries are
                // handled in place, and any other non-null entry falls through to close the page.
                if (item.HistoryType == HistoryTypes.Record)
                {
                    // Playback starts through the voice recorder with the entry's HistoryEntry;
                    // the selection is already cleared at this point.
                    App.cDispatcher.GetVoiceRecorder().PlayStart(item.HistoryEntry);
                    return;
                }
            }
            else
            {
                // 選択を外したことによる再通知
                return;
            }
            // Reached only for a non-null item that is not a recording: the selection is cleared
            // first, then the page is popped off the navigation stack.
            await Navigation.PopAsync();
        }

    }
}
