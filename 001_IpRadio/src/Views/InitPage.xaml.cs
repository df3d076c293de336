/*
 * Startup page that checks each permission reported by the platform permission service in turn,
 * then waits for the shared dispatcher to finish initializing before leaving. Navigation starts at
 * once if the dispatcher is already initialized, otherwise on its Initialized event. It goes to
 * the login page when the token failed or provisioning files are invalid, otherwise to the start
 * page.
 */
using IpRadio.Services;
using CyviLix;
using System;
using System.Net;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using IpRadio.Dispatcher;

namespace IpRadio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InitPage : ContentPage
    {
        readonly CDispatcher cDispatcher;

        public InitPage()
        {
            DBG.MSG("InitPage.InitPage\n");

            InitializeComponent();

            // Uses the dispatcher held by App, so the initialization state read here is the one
            // App already holds.
            this.cDispatcher = App.cDispatcher;
        }

        protected override async void OnAppearing()
        {
            DBG.MSG("InitPage.OnAppearing\n");

            base.OnAppearing();

            var perm = DependencyService.Get<IPermissionUtils>();
            foreach (var s in perm.Permissions())
            {
                await perm.Check(s);
            }

            // Subscribing before the IsInitialized check means an Initialized event raised between
            // the two steps is not missed.
            cDispatcher.DispatcherEventHandler += OnDispatcherEvent;

            if (cDispatcher.IsInitialized)
            {
                /* Dispatcherの初期化済 */
                GotoNextPage();
            }
        }

        private void OnDispatcherEvent(object sender, CDispatcherEvent e)
        {
            switch (e.EventType)
            {
                /* Dispatcher初期化完了イベント */
                case CDispatcherEvent.Type.Initialized:
                    // Marshals navigation onto the UI thread, since the event can arrive on
                    // whatever thread the dispatcher raises it from.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        GotoNextPage();
                    });
                    break;

                default:
                    break;
            }
        }

        protected override void OnDisappearing()
        {
            DBG.MSG("InitPage.OnDisappearing\n");

            // Unsubscribing here stops a later dispatcher event from navigating away from a page
            // that is no longer shown.
            base.OnDisappearing();

            /* イベント登録解除 */
            cDispatcher.DispatcherEventHandler -= OnDispatcherEvent;
        }

        /* ========================================================= */
        private async void GotoNextPage()
        {
            DBG.INFO(string.Format("InitPage.GotoNextPage - IsTokenFailed:{0}, HasValidProvisioningFiles:{1}",
                                    cDispatcher.IsTokenFailed,
                                    cDispatcher.HasValidProvisioningFiles));

            /* ログインに失敗 */
            if (cDispatcher.IsTokenFailed || !cDispatcher.HasValidProvisioningFiles)
            {
                // The failure dialog is awaited, so the login page replaces the screen only after
                // the dialog closes.
                await (Application.Current as App).ShowLoginProvisioningTokenFailure(cDispatcher.LoginStatus);
                (Application.Current as App).GotoLoginPage();
            }
            else
            {
                // Token and provisioning files are valid but login did not return OK: a dialog is
                // shown with OK passed in, then the start page is still used.
                if (cDispatcher.LoginStatus != HttpStatusCode.OK)
                {
                    await (Application.Current as App).ShowLoginProvisioningTokenFailure(HttpStatusCode.OK);
                    App.SetMainPage((Application.Current as App).startPage);
                }
                else
                {
                    App.SetMainPage((Application.Current as App).startPage);
                }
            }
        }
    }
}
