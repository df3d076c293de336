/*
 * Runs the logout whenever this page appears, then returns the app to its login page. It stops the
 * dispatcher's send/receive, awaits LogoutAsync on a background task, and passes logoutComplete as
 * the callback that swaps the main page.
 */
using CyviLix;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace IpRadio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LogoutPage : ContentPage
    {
        /// <summary>
        /// Both dispatcher fields are read from App in the constructor, so App must set them before
        /// this page is built.
        /// </summary>
        readonly IpRadio.Dispatcher.CDispatcher cDispatcher;
        readonly IpRadio.Dispatcher.CDispatcherCtrl DispatcherCtrl;

        public LogoutPage()
        {
            DBG.MSG("LogoutPage.InitPage\n");
            InitializeComponent();

            cDispatcher = App.cDispatcher;
            DispatcherCtrl = App.DispatcherCtrl;
        }

        protected override void OnAppearing()
        {
            DBG.MSG("LogoutPage.OnAppearing\n");
            base.OnAppearing();
            // The logout is not awaited, so the page shows at once.
            Task.Run(() => { logoutTask(); });
        }

        protected override void OnDisappearing()
        {
            DBG.MSG("LogoutPage.OnDisappearing\n");
            base.OnDisappearing();
        }

        async void logoutTask()
        {
            DBG.MSG("LogoutPage.logoutTask\n");
            // Send/receive is stopped before LogoutAsync starts.
            DispatcherCtrl.DisconnectSendRecv();
            await cDispatcher.LogoutAsync(logoutComplete);
        }

        int logoutComplete()
        {
            DBG.MSG("LogoutPage.logoutComplete\n");
            // The callback may run off the UI thread, so the page swap is posted to the main
            // thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Xamarin.Forms.Application.Current.MainPage = (Xamarin.Forms.Application.Current as App).loginPage;
            });
            return 0;
        }

        delegate void OnEvent(object sender, EventArgs e);
    }
}
