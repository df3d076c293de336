/*
 * Shows the app version, a name and an identifier on an about screen, using the dispatcher and
 * settings shared through App. While the page is visible it listens to dispatcher events. A new
 * incoming voice message whose call type is Tel switches the main page to the start page, and an
 * outgoing telephone call requests push-to-talk off. The back button, the return button and the
 * license link all replace the main page through App.SetMainPage.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using CyviLix;
using IpRadio.Dispatcher;

namespace IpRadio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage
    {
        /// <summary>
        /// Shared instance taken from App; this page only subscribes to and reads from it.
        /// </summary>
        private CDispatcher cDispatcher;

        private CSettings   settings;

        public AboutPage()
        {
            InitializeComponent();

            this.cDispatcher = App.cDispatcher;
            this.settings    = App.Settings;

            // アプリ情報の更新
            this.dalbezaAppVer.Text  = string.Format( "Version {0}", AppInfo.VersionString );
            // Placeholder until OnAppearing fills in the dispatcher's name.
            this.dalbezaAppName.Text = "-";
            // The cast throws if the stored setting is not a string.
            this.dalbezaAppUid.Text  = (string)this.settings.Get( CSettings.Name.src_id, false );
        }

        protected override void OnAppearing()
        {
            DBG.MSG( "AboutPage.OnAppearing\n" );
            base.OnAppearing();

            // 状態表示をリフレッシュ
            this.dalbezaAppName.Text = !string.IsNullOrEmpty( this.cDispatcher.myName )
                                        ? this.cDispatcher.myName
                                        : "-";
            // Re-read on every appearance so that changes made since construction are shown.
            this.dalbezaAppUid.Text  = (string)this.settings.Get( CSettings.Name.src_id, false );

            // Paired with the removal in OnDisappearing, so the handler runs only while the page
            // is visible and does not stack across repeated visits.
            this.cDispatcher.DispatcherEventHandler += this.DispatcherEventHandler;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            this.cDispatcher.DispatcherEventHandler -= this.DispatcherEventHandler;
        }

        // 表示サイズが変更された
        protected override void OnSizeAllocated( double width, double height )
        {
            DBG.MSG( "AboutPage.OnSizeAllocated({0}, {1})\n", width, height );
            base.OnSizeAllocated( width, height );

            // Keeps the box view as wide as the whole page after every resize.
            this.dalbezaBoxView.WidthRequest = width;
        }

        protected override bool OnBackButtonPressed()
        {
            // メインページを「メニュー」に遷移
            App.SetMainPage( ( Xamarin.Forms.Application.Current as App ).menuPage );
            // Returning true consumes the back press, so the page swap above replaces the
            // platform's default back handling.
            return true;
        }
        
        private void OnReturnButtonClick(object sender, EventArgs e)
        {
            // メインページを「メニュー」に遷移
            App.SetMainPage( ( Xamarin.Forms.Application.Current as App ).menuPage );
        }
        
        private void OnLicenseClick( object sender, EventArgs e )
        {
            // メインページを「ライセンス詳細」に遷移
            App.SetMainPage( ( Xamarin.Forms.Application.Current as App ).licensePage );
        }
        
        // CDispatcherからの通知ハンドラ
        private void DispatcherEventHandler( object sender, CDispatcherEvent e )
        {
            // Every other event type is ignored.
            switch( e.EventType )
            {
                case CDispatcherEvent.Type.RecvVoiceNew: { // 無線機から新規音声受信
                    // Posting to the main thread keeps the page change on the UI thread whatever
                    // thread raised the event.
                    Device.BeginInvokeOnMainThread( () => {
                        this.RecvTel();
                    });
                    break;
                }

                case CDispatcherEvent.Type.TelCalling: { // 電話送信開始
                    Device.BeginInvokeOnMainThread( () => {
                        // PTT OFF リクエスト
                        App.DispatcherCtrl.SetPttState( CDispatcherCtrl.PttAction.Off );
                    });
                    break;
                }
            }
        }

        private void TitleSize( object sender, EventArgs e )
        {
            // Reserves one button width on each side, e.g. page 400 and button 60 gives a title
            // width of 280.
            var width = (float)( this.Width - ( this.ReturnButton.Width * 2 ) );
            this.AboutTitle.WidthRequest = width;
        }
        
        //----------------------------------------------------------------
        // 電話受信
        //----------------------------------------------------------------

        private void RecvTel()
        {
            // Only Tel calls change the page; any other call type leaves this page showing.
            if( this.cDispatcher.GetDisplay().RecvCallInfo.CallType == CCallInfo.CallTypes.Tel )
            {
                // メインページを「起動」に遷移
                App.SetMainPage( ( Xamarin.Forms.Application.Current as App ).startPage );
            }
        }
    }
}
