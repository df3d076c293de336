/*
 * Builds the shared settings and dispatcher objects into statics that other classes read through
 * App, creates its pages once for reuse, and starts on InitPage. Screens change by replacing the
 * root page, and the Transition methods also remember the page they left so ReturnTransitionPage
 * can go back to it. PTT key events go to the voice page, the proximity sensor follows the
 * hands-free setting, and platform pause and resume are passed on as events. Login, provisioning
 * and token failures become alerts, chosen by HTTP status.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;

using CyviLix;
using IpRadio.Dispatcher;
using IpRadio.Services;
using IpRadio.Views;

namespace IpRadio
{
    public partial class App : Application
    {
        /// <summary>
        /// These are null until the App constructor runs, and a second App instance would replace
        /// them.
        /// </summary>
        public static CDispatcher cDispatcher;
        public static CSettings Settings;
        public static CDispatcherCtrl DispatcherCtrl;

        // ページ (startPage が音声画面)
        public Views.MainPage startPage;
        public MessagePage messagePage;
        public Page menuPage;
        public AboutPage aboutPage;
        public LicensePage licensePage;
        public LoginPage loginPage;
        private HistoryPage historyPage;
        private IdlistPage idlistPage;

        // メニュー/履歴/IDリストから戻るページ
        private Page returnPage;

        public IPttEventService pttEventService;

        public event EventHandler OnSleepHandler;
        public event EventHandler OnResumeHandler;

        public App()
        {
            InitializeComponent();

            // 生成順: Settings -> cDispatcher -> DispatcherCtrl (CDispatcherCtrl は cDispatcher を参照する)
            Settings = new CSettings();
            cDispatcher = new CDispatcher();
            DispatcherCtrl = new CDispatcherCtrl();

            // Each page is built once and reused on every visit; MenuPage's constructor also
            // builds its config and logout pages at this point.
            startPage = new Views.MainPage();
            messagePage = new MessagePage();
            menuPage = new MenuPage();
            aboutPage = new AboutPage();
            licensePage = new LicensePage();
            loginPage = new LoginPage();
            historyPage = new HistoryPage();
            idlistPage = new IdlistPage();

            pttEventService = DependencyService.Get<IPttEventService>();
            pttEventService.Initialize();
            // The handler stays attached for the app's lifetime, so PTT keys reach startPage
            // whichever page is on screen.
            pttEventService.OnKeyEvent += startPage.OnPttEvent;

            DependencyService.Get<IProximitySensorService>().Initialize();
            UpdateProximitySensor();

            MainPage = new InitPage();
        }

        protected override void OnStart()
        {
            DBG.MSG("App.OnStart\n");
            DependencyService.Get<IDispatcherService>().Init();
        }

        /// <summary>
        /// Static members reach instance fields through this cast, so they work only while this App
        /// is Application.Current.
        /// </summary>
        private static App Instance { get { return (App)Current; } }

        //----------------------------------------------------------------
        // 画面遷移
        //----------------------------------------------------------------
        public static void SetMainPage(Page page)
        {
            // No navigation stack is kept, so going back relies on returnPage or on a page's own
            // back handling.
            Current.MainPage = page;
        }

        public static void TransitionMenuPage(Page current)
        {
            Transition(current, Instance.menuPage);
        }

        public static void TransitionHistoryPage(Page current)
        {
            Transition(current, Instance.historyPage);
        }

        public static void TransitionIdlistPage(Page current)
        {
            Transition(current, Instance.idlistPage);
        }

        private static void Transition(Page current, Page next)
        {
            // Only one return page is kept: going from the voice page to the menu and then calling
            // TransitionHistoryPage(menuPage) leaves returnPage on the menu, so history returns to
            // the menu.
            Instance.returnPage = current;
            SetMainPage(next);
        }

        // Transition*Page の呼び出し元へ戻る
        public static void ReturnTransitionPage()
        {
            // returnPage is null until a Transition call has stored a page.
            SetMainPage(Instance.returnPage);
        }

        //----------------------------------------------------------------
        // Activity の OnPause / OnResume
        //----------------------------------------------------------------
        public static void PauseMainPage()
        {
            Instance.OnSleepHandler?.Invoke(Instance, EventArgs.Empty);
        }

        public static void ResumeMainPage()
        {
            Instance.OnResumeHandler?.Invoke(Instance, EventArgs.Empty);
        }

        //----------------------------------------------------------------
        // ログイン/プロビジョニング/トークンのエラー表示
        //  status が OK : トークンは有効、プロビジョニングの取得に失敗 (保存済みの設定で動作)
        //----------------------------------------------------------------
        public Task ShowLoginProvisioningTokenFailure(HttpStatusCode status)
        {
            // Example: 200 gives the provisioning alert, 401 or 0 gives the token alert, and 503
            // gives the login alert with its message ending in "(503)".
            if (status == HttpStatusCode.OK)
            {
                return MainPage.DisplayAlert(IpRadio.Properties.Resources.IDS_STRING_PROVISIONING_ERROR_TITLE,
                                             IpRadio.Properties.Resources.IDS_STRING_PROVISIONING_ERROR_MESSAGE,
                                             IpRadio.Properties.Resources.IDS_STRING_PROVISIONING_ERROR_BUTTON);
            }
            if (status == HttpStatusCode.Unauthorized || (int)status <= 0)   // 認証エラー、または未ログイン
            {
                return ShowAuthorizationTokenExpired();
            }
            return MainPage.DisplayAlert(IpRadio.Properties.Resources.IDS_LOGIN_LOGIN,
                                         string.Format("{0} ({1})", IpRadio.Properties.Resources.IDS_STRING_LOGIN_FAILURE, (int)status),
                                         IpRadio.Properties.Resources.IDS_STRING_CLOSE);
        }

        public Task ShowAuthorizationTokenExpired()
        {
            return MainPage.DisplayAlert(IpRadio.Properties.Resources.IDS_STRING_TOKEN_ERROR_TITLE,
                                         IpRadio.Properties.Resources.IDS_STRING_TOKEN_ERROR_MESSAGE,
                                         IpRadio.Properties.Resources.IDS_STRING_TOKEN_ERROR_BUTTON);
        }

        public void GotoLoginPage()
        {
            // Unlike the Transition methods, this leaves returnPage unchanged.
            SetMainPage(loginPage);
        }

        // ハンズフリーでない (受話口) 時は近接センサで画面を消す
        public void UpdateProximitySensor()
        {
            // The sensor state changes only when this runs, so it has to be called again after the
            // hands-free setting changes.
            DependencyService.Get<IProximitySensorService>().Enabled = !(bool)Settings.Get(CSettings.Name.hands_free_sw);
        }
    }
}
