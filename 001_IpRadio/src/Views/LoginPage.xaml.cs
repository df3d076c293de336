/*
 * Handles a login form: it fills the server and user fields from saved settings, runs the
 * dispatcher's login, and shows the result. The page subscribes to the dispatcher's progress and
 * failure events only while a login is in progress. Failures counted in OnLoginFailure can set a
 * login_restriction time in settings. OnWebCommand checks that time before any later attempt and
 * refuses to log in until it has passed.
 */
using System;
using System.Net.Http;
using System.Net;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CyviLix;

using IpRadio.Properties;
using IpRadio.Dispatcher;


namespace IpRadio.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LoginPage : ContentPage
	{
		protected CSettings settings;
		protected CDispatcher cDispatcher;

		/// <summary>
		/// Counts server-answered failures for this page instance; reaching 5 sets the restriction
		/// and resets it to 0.
		/// </summary>
		public int LoginFailCount = 0;
		/// <summary>
		/// Lock-out length in minutes, used both when setting a restriction and to cap one already
		/// stored.
		/// </summary>
		public const int restriction_time = 10;

		//=====================================================
		//
		public LoginPage()
		{
			InitializeComponent();

			//
			settings = App.Settings;
			cDispatcher = App.cDispatcher;

			//
			serveraddr.Text = (string)settings.Get(CSettings.Name.auth_server, false);
			username.Text   = (string)settings.Get(CSettings.Name.auth_username, false);
		}

		protected override void OnSizeAllocated(double width, double height)
		{
			DBG.MSG("LoginPage.OnSizeAllocated({0}, {1})\n", width, height);
			base.OnSizeAllocated(width, height);
		}

		/// <summary>
		/// Returning true consumes the Android back key, so the page can only be left through the
		/// Back button or a successful login.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			// AndroidのBackキー
			return true;
		}

		//-----------------------------------------------------
		// 「Back」ボタンがクリックされた
		//
 		private void OnReturnButtonClick(object sender, EventArgs e)
		{
			App.SetMainPage((Application.Current as App).startPage);
		}

		//-----------------------------------------------------
		// 「Login」ボタンがクリックされた
		//
		private async void OnWebCommand(object sender, EventArgs e)
		{
			// The restriction is stored as a UTC DateTime string; logins are refused while it lies
			// in the future.
			DateTime dt_restriction = DateTime.Parse(
				(string)settings.Get(CSettings.Name.login_restriction, false));

			DateTime dtNow = DateTime.UtcNow;
			if (dt_restriction > dtNow) {
				// 制限中
				if ((dt_restriction - dtNow).TotalSeconds > restriction_time * 60) {
					// A stored time more than 10 minutes ahead is pulled back to now plus 10
					// minutes, so the lock never lasts longer than restriction_time.
					DateTime dtNew = dtNow.AddMinutes(restriction_time);
					settings.Set(CSettings.Name.login_restriction, dtNew.ToString(), false);
				}

				await DisplayAlert(
					Properties.Resources.IDS_STRING_LOGIN_RESTRICTION,
					Properties.Resources.IDS_STRING_LOGIN_RESTRICTION_MESSAGE,
					"OK"
				);
				return;
			}

			// Inputs and the button are blocked during the call so the fields cannot change and a
			// second login cannot start mid-request.
			serveraddr.IsEnabled    = false;
			username.IsEnabled      = false;
			password.IsEnabled      = false;
			loginButton.InputTransparent  = true;
			
			// Handlers are attached just for this attempt and detached below, so repeated clicks
			// do not stack subscriptions.
			cDispatcher.OnLoginProgress += UseLoadFrame;
			cDispatcher.OnLoginFailure  += OnLoginFailure;
			bool ret = await cDispatcher.LoginAsync(
				serveraddr.Text, username.Text, password.Text);

			if (ret == true) {
				//====================================
				// ログインが完了した時

				settings.Set(CSettings.Name.auth_server, serveraddr.Text, false);
				settings.Set(CSettings.Name.auth_username, username.Text, false);
				DBG.INFO("LoginPage - Save (auth_server:'" + serveraddr.Text + "', auth_user:'" + username.Text + "')");
			}

			cDispatcher.OnLoginFailure 	-= OnLoginFailure;
			cDispatcher.OnLoginProgress -= UseLoadFrame;

			//
			if (ret == true) {
				// ログインに成功した
				await DisplayAlert(Properties.Resources.IDS_LOGIN_LOGIN, Properties.Resources.IDS_STRING_LOGIN_SUCCESS, Properties.Resources.IDS_STRING_CLOSE);

				password.Text = "";

				// Even after a successful login, a token failure flagged by the dispatcher shows
				// the expired-token notice before returning to the start page.
				if (cDispatcher.IsTokenFailed) {
					await (Application.Current as App).ShowAuthorizationTokenExpired();
					App.SetMainPage((Application.Current as App).startPage);
				} else {
					// 自ページは閉じる
					App.SetMainPage((Application.Current as App).startPage);
				}
			}

			serveraddr.IsEnabled    = true;
			username.IsEnabled 		= true;
			password.IsEnabled  	= true;
			loginButton.InputTransparent  = false;
		}

		//-----------------------------------------------------
		// ログイン失敗（サーバー応答なし/認証エラー）
		//
		private void OnLoginFailure(object sender, CCfgLoginParams e)
		{
			// サーバ応答なしの場合は、statusが０で送信され受信感知する
			HttpStatusCode statusCode = e?.status ?? (HttpStatusCode)(-1); 
			// A status of 0 means the server gave no response; it is reported to the user as
			// InternalServerError.
			if (statusCode == (HttpStatusCode)0) {
				statusCode = HttpStatusCode.InternalServerError;
			}

			// The event may arrive off the UI thread, so counting and alerts run on the main
			// thread.
			Device.BeginInvokeOnMainThread(async () => {
				// 認証異常データ判断
				HttpStatusCode status = e?.status ?? (HttpStatusCode)(-1); 
				// A null argument (-1) or no response (0) is a communication error and is not
				// counted toward the lock-out.
				if (status == (HttpStatusCode)0 || status == (HttpStatusCode)(-1)) {
					// 通信エラーは制限カウントに数えない
				}
				else if (status == HttpStatusCode.OK) {
					// OK(レスポンスだけど身に覚えのないエラー)
					LoginFailCount++;
				} else {
					// Webサーバからの応答は試行回数にカウントする
					LoginFailCount++;
				}

				// On the fifth counted failure the restriction becomes now plus 10 minutes, e.g.
				// 12:00 UTC gives 12:10. The counter is cleared whether or not saving succeeds,
				// but the alert is shown only if it does.
				if (LoginFailCount >= 5) {
					// ログイン制限時間を設定
					DateTime dtNow = DateTime.UtcNow;
					DateTime dtNew = dtNow.AddMinutes(restriction_time);

					// 制御情報変更
					if (settings.Set(
							CSettings.Name.login_restriction, 
							dtNew.ToString(), false)) 
					{
						await DisplayAlert(
							Properties.Resources.IDS_STRING_LOGIN_RESTRICTION,
							Properties.Resources.IDS_STRING_LOGIN_RESTRICTION_MESSAGE,
							"OK"
						);

						LoginFailCount = 0;
					}
					else {
						LoginFailCount = 0;
					}
				}
				else {
					// 認証失敗を表示
					await (Application.Current as App).ShowLoginProvisioningTokenFailure(statusCode);
				}
			});
		}

		//-----------------------------------------------------
		private void ServeraddrSize(object sender, EventArgs e)
		{
			// The field is 80% of the page width, e.g. 400 gives 320.
			serveraddr.WidthRequest = this.Width * 0.8;
		}

		private void UsernameSize(object sender, EventArgs e)
		{
			username.WidthRequest = this.Width * 0.8;
		}

		private void PasswordSize(object sender, EventArgs e)
		{
			password.WidthRequest = this.Width * 0.8;
		}

		private void DisplaySize(object sender, EventArgs e)
		{
			var buttonHeight = loginButton.Height;
			// Half the button height as the corner radius gives rounded ends, e.g. height 40 gives
			// radius 20.
			loginButton.CornerRadius = (int)(buttonHeight / 2);
		}

		private void OnTextChanged(object sender, TextChangedEventArgs e)
		{
			bool BtnInactiveFlg = false;
			// Taps on the button are blocked until all three fields are non-empty; a null Text
			// counts as empty.
			if ((serveraddr.Text?.Length ?? 0) == 0 
			 || (username.Text?.Length ?? 0) == 0
			 || (password.Text?.Length ?? 0) == 0
			) {
				BtnInactiveFlg = true;
			}
			loginButton.InputTransparent = BtnInactiveFlg;
		}

		private void UseLoadFrame(object sender, bool loginProgress)
		{
			// Shows or hides the loading overlay on the main thread as the dispatcher reports
			// progress.
			Device.BeginInvokeOnMainThread(() => {
				if (loginProgress)
					LoadingFrame.IsVisible = true;
				else
					LoadingFrame.IsVisible = false;
			});
		}
	}
}
