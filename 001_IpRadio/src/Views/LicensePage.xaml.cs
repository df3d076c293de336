/*
 * Fills a license page with text from a zip embedded in the assembly, and reacts to call events
 * while the page is shown. On its first appearance, it adds a title, the full text and a separator
 * line for each file in the zip that sits under a folder named after the running platform. Between
 * OnAppearing and OnDisappearing, the page subscribes to the dispatcher. An incoming voice event
 * switches to the start page when the received call is a telephone call, and a calling event turns
 * PTT off. Both the hardware back button and the return button go back to the about page.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using CyviLix;
using IpRadio.Dispatcher;

namespace IpRadio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LicensePage : ContentPage
    {
        /// <summary>
        /// Taken from App.cDispatcher when the page is built; used for the event subscription and
        /// to read the received call info.
        /// </summary>
        private CDispatcher cDispatcher;

        /// <summary>
        /// The manifest resource name of the license zip, which is opened from the executing
        /// assembly.
        /// </summary>
        private readonly String zipfilename = "IpRadio.Resource.OSS.licenses.zip";
        /// <summary>
        /// Lets the labels be built only once; without it, each new appearance would add the whole
        /// license list to the stack again.
        /// </summary>
        private bool isFirst = true;

        //--------------------------------------------------------------------------------

        public LicensePage()
        {
            InitializeComponent();
            cDispatcher = App.cDispatcher;
        }

        /// <summary>
        /// 端末のBackBotton(Android)押下すると呼ばれる
        /// </summary>
        /// <returns></returns>
        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so default navigation does not run
            // and the about page replaces this one.
            App.SetMainPage(((App)Application.Current).aboutPage);
            return true;
        }

        //--------------------------------------------------------------------------------
        // リターンボタン押下
        private void OnReturnButtonClick(System.Object sender, System.EventArgs e)
        {
            App.SetMainPage(((App)Application.Current).aboutPage);
        }

        //--------------------------------------------------------------------------------

        /// <summary>
        /// 表示開始時に呼ばれる
        /// </summary>
        protected override void OnAppearing()
        {
            // 画面生成完了時呼ばれる
            DBG.MSG("LicensePage.OnAppearing\n");
            base.OnAppearing();

            if (this.isFirst)
            {
                this.isFirst = false;
                // ライセンステキストを作成する
                this.InitializeLicenseText();
            }

            // Paired with the removal in OnDisappearing, so the handler is attached once per
            // appearance and receives no events while the page is hidden.
            cDispatcher.DispatcherEventHandler += DispatcherEventHandler;
        }
        //--------------------------------------------------------------------------------
        /// <summary>
        /// 表示終了時に呼ばれる
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            cDispatcher.DispatcherEventHandler -= DispatcherEventHandler;
        }

        /// <summary>
        /// 画面サイズの確定を通知
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        protected override void OnSizeAllocated(double width, double height)
        {
            DBG.MSG("OssPage.OnSizeAllocated({0}, {1})\n", width, height);
            base.OnSizeAllocated(width, height);

            // 画面サイズの確定を通知
            dalbezaBoxView.WidthRequest = width;
            // The stack is made half again as wide as the page; a 400-wide page gives a 600-wide
            // stack.
            ScrollView1Stack.WidthRequest = width * 1.5;
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Dispatcherイベント
        /// </summary>
        /// <param name="sender">送信元</param>
        /// <param name="e">イベント情報</param>
        private void DispatcherEventHandler(object sender, CDispatcherEvent e)
        {
            switch (e.EventType)
            {
                case CDispatcherEvent.Type.RecvVoiceNew:
                    // The page switch is queued onto the main thread rather than run directly in
                    // the event handler.
                    Device.BeginInvokeOnMainThread(() => RecvTel());
                    break;
                // 発呼した場合
                case CDispatcherEvent.Type.TelCalling:
                    Device.BeginInvokeOnMainThread(() => App.DispatcherCtrl.SetPttState(CDispatcherCtrl.PttAction.Off));
                    break;
            }
        }
        //--------------------------------------------------------------------------------
        // Recv電話開始
        private void RecvTel()
        {
            // 受信中の電話だった場合
            if (cDispatcher.GetDisplay().RecvCallInfo.CallType == CCallInfo.CallTypes.Tel)
            {
                // Any other call type leaves this page as it is.
                App.SetMainPage(((App)Application.Current).startPage);
            }
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// ライセンステキストを作成する
        /// </summary>
        private void
        InitializeLicenseText()
        {
            // Used twice: to keep only the entries for this platform, and to cut that prefix off
            // the title.
            String rootPath = String.Format("{0}/", Device.RuntimePlatform);          // IOSならば、IOS/
            // Androidならば Android/
            // リソース一覧取得
            try
            {
                String[] resNameAry = typeof(App).GetTypeInfo().Assembly.GetManifestResourceNames();

                // zipファイル展開
                using (Stream strm = Assembly.GetExecutingAssembly().GetManifestResourceStream(zipfilename))
                {
                    // GetManifestResourceStream returns null for an unknown name, and the
                    // ZipArchive constructor then throws; the catch below only logs this, so the
                    // page stays empty.
                    using (ZipArchive archive = new ZipArchive(strm, ZipArchiveMode.Read))
                    {
                        // アーカイブ内のファイルを列挙する
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            // ディレクトリだけのエントリはスキップ
                            if (entry.FullName.Substring(entry.FullName.Length - 1, 1) == "/" ||
                                entry.FullName.Contains(rootPath) == false)
                            {
                                // Directory entries end with "/" and are skipped, as is any entry
                                // whose full name does not contain the platform folder.
                                continue;
                            }

                            using (StreamReader sr = new StreamReader(entry.Open(), Encoding.UTF8))
                            {
                                // 見出して
                                var Labeltitle = new Label
                                {
                                    FontSize = 15,
                                    TextColor = Color.Black,
                                    FontAttributes = FontAttributes.Bold
                                };
                                // 本文
                                var LabelLicense = new Label
                                {
                                    FontSize = 13,
                                    TextColor = Color.Black
                                };
                                // 区切り文字列
                                var Description = new Label
                                {
                                    FontSize = 10,
                                    TextColor = Color.Black
                                };

                                // The title drops the platform prefix, so "Android/MIT.txt" is
                                // shown as "MIT.txt".
                                Labeltitle.Text = entry.FullName.Substring(rootPath.Length);
                                // The whole entry is decoded as UTF-8 into one label.
                                LabelLicense.Text = sr.ReadToEnd();
                                Description.Text = new String('-', 100);

                                // パネルに追加
                                this.ScrollView1Stack.Children.Add(Labeltitle);
                                // Each file adds its title, body and separator in that order,
                                // following the order of the archive entries.
                                this.ScrollView1Stack.Children.Add(LabelLicense);
                                this.ScrollView1Stack.Children.Add(Description);
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Any failure here is only logged; labels added before the failure stay on the
                // page, so the list can be partial.
                DBG.MSG("InitializeLicenseText - {0}\n", ex.Message);
            }

        }
        //--------------------------------------------------------------------------------
    }
}
