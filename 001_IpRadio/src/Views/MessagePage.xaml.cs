/*
 * Provides a page for choosing a provisioned canned message and sending it, either with the
 * on-screen message button or a hardware PTT key, while showing receive and send status and a
 * receive-level gauge. OnAppearing subscribes to dispatcher, controller and PTT-service events and
 * OnDisappearing removes them, so the page reacts only while it is shown. Several handlers post
 * their UI work to the main thread. The message button image is chosen by MsgButtonImageChange
 * from the registration state, TxEnableCheck and the controller's pressed flag. Footer handlers
 * reset controller state before navigating to other pages.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using CyviLix;

using IpRadio.Dispatcher;
using IpRadio.Services;
using System;

namespace IpRadio.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MessagePage : ContentPage
	{
        /// <summary>
        /// Shared dispatcher taken from App. It supplies the provisioning, display-refresh and
        /// dispatcher events subscribed in OnAppearing, and the message and ID lists.
        /// </summary>
        private CDispatcher			cDispatcher;
        /// <summary>
        /// Shared controller used for registration state, sending, the pressed-button flag, the
        /// received and sent message flags, and the stored button frame size.
        /// </summary>
        private CDispatcherCtrl		DispatcherCtrl;
        private CSettings			settings;
		/// <summary>
		/// Reloaded from the hands_free_sw setting on every appearance, so a value set elsewhere
		/// wins over any earlier local state.
		/// </summary>
		private bool				speakerPhoneButtonPressed;

        public MessagePage ()
		{
			DBG.MSG("MessagePage.MessagePage\n");
			InitializeComponent();

            // The constructor only copies the App-wide instances and subscribes to nothing.
            // Subscriptions are made in OnAppearing, so a page that is not shown gets no events.
            cDispatcher			= App.cDispatcher;
			DispatcherCtrl		= App.DispatcherCtrl;
			settings			= App.Settings;
		}

		//----------------------------------------------------------------
		//	[概要]
		//		onCreate
		//
		//----------------------------------------------------------------
		protected override void OnAppearing()
		{
			DBG.MSG("MessagePage.OnAppearing\n");
			base.OnAppearing();

			// Each handler added here is removed in OnDisappearing. Removing with a fresh delegate
			// works because delegates compare equal by target and method, so repeated appearances
			// do not stack handlers.
			cDispatcher.OnEventUpdateProvisioning += new EventHandler<CProvConfig>(OnUpdateProvisioning);
            cDispatcher.DispatcherEventHandler += new EventHandler<CDispatcherEvent>(DispatcherEventHandler);

			((App)Xamarin.Forms.Application.Current).pttEventService.OnKeyEvent += OnPttEvent;
			DispatcherCtrl.OnEventUpdateDispatcherCtrl += OnDispatcherCtrlEvent;

			//-------- init ---------
			// local
			speakerPhoneButtonPressed = (bool)settings.Get(CSettings.Name.hands_free_sw);
			SetSpeakerPhoneButton();

			SetMuteLabel();

			// The picker lists the provisioned messages. The selected item string is exactly what
			// MessageSend receives.
			MessagePicker.ItemsSource = cDispatcher.GetProvMsgList().GetMsgArray();
			// The handler is subscribed before Refresh so the immediate refresh reaches
			// OnMessageDisplayRefresh and fills the display from the current state.
			cDispatcher.OnDisplayRefresh += new CDisplay.DisplayHandler(OnMessageDisplayRefresh);
			cDispatcher.GetDisplay().Refresh();

			SetIdlistHistoryButton();

			// When messaging is disabled the page jumps to the start page. There is no return, so
			// the remaining initialisation still runs.
			if (!DispatcherCtrl.IsMsgEnable())
			{
				App.SetMainPage(((App)Xamarin.Forms.Application.Current).startPage);
			}
			// The gauge is seeded from the current level. UpdateSpeakerLevel ignores it while
			// Height is not yet positive.
			UpdateSpeakerLevel(DispatcherCtrl.GetSpeakerLevelPercent());

			// The title shows the account username when the account switch is on, and the
			// localized message label otherwise.
			if ((bool)settings.Get(CSettings.Name.account_sw))
			{
				MessageTitle.Text = (string)settings.Get(CSettings.Name.auth_username);
			}
			else
			{
				MessageTitle.Text = Properties.Resources.IDS_MESSAGE_LABEL_MESSAGE;
			}
		}

		//----------------------------------------------------------------
		//	[概要]
		//		onDestroy
		//
		//----------------------------------------------------------------
		protected override void OnDisappearing()
		{
			DBG.MSG("MessagePage.OnDisappearing\n");
			base.OnDisappearing();

			// Detaches the same handlers that OnAppearing attached, in the same pairing.
			cDispatcher.OnEventUpdateProvisioning -= new EventHandler<CProvConfig>(OnUpdateProvisioning);
            cDispatcher.DispatcherEventHandler -= new EventHandler<CDispatcherEvent>(DispatcherEventHandler);

			// event
			((App)Xamarin.Forms.Application.Current).pttEventService.OnKeyEvent -= OnPttEvent;
			cDispatcher.OnDisplayRefresh -= new CDisplay.DisplayHandler(OnMessageDisplayRefresh);

			DispatcherCtrl.OnEventUpdateDispatcherCtrl -= OnDispatcherCtrlEvent;

			if (DispatcherCtrl != null)
			{
				DispatcherCtrl.ClearSendMessage();
			}
		}

		//----------------------------------------------------------------
		//	[概要]
		//		onBackPressed
		//
		//----------------------------------------------------------------
		protected override bool OnBackButtonPressed()
		{
			// Returning true consumes the hardware back button, so the page leaves only through
			// its own buttons.
			return true;
		}

		private void OnUpdateProvisioning(object sender, CProvConfig cfg)
        {
			DBG.MSG("MessagePage.OnUpdateProvisioning\n");

			// Both the button refresh and the possible navigation are posted to the main thread,
			// whatever thread raised the event.
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
				SetIdlistHistoryButton();
				if (!DispatcherCtrl.IsMsgEnable())
				{
					App.SetMainPage(((App)Xamarin.Forms.Application.Current).startPage);
				}
			});
		}

		//----------------------------------------------------------------
		//	[概要]
		//		View幅が確定したときに呼び出されます。画面サイズの変更で呼び出されます。
		//	[引数]
		//		width	:	表示される幅(小数点あり)
		//		height	:	表示される高さ(小数点あり)
		//
		//	[戻り値]
		//		なし
		//----------------------------------------------------------------
		protected override void OnSizeAllocated(double width, double height)
		{
			DBG.MSG("MessagePage.OnSizeAllocated({0}, {1})\n", width, height);
			base.OnSizeAllocated(width, height);

			// Runs on each size change, so every width below is recomputed from the new page size.
			dalbezaBoxView.WidthRequest = width;
			recvGaugeImage.WidthRequest = Width * 0.8;
			SetDisplaySize();

			// Picker width is what remains beside the message button after a 40-unit margin, e.g.
			// 400 - 40 - 80 = 280.
			MessagePicker.WidthRequest = this.Width -40 - msgButton.Width;
			SetTitleSize();
			SetMuteLabel();
		}

		//----------------------------------------------------------------
		//	[概要]
		//		スリープ時の処理
		//
		//	[引数]
		//
		//	[戻り値]
		//		なし
		//----------------------------------------------------------------
		void OnSleepHandler(object sender, EventArgs e)
		{
			DBG.MSG("MessagePage.OnSleepHandler\n");
		}

		//----------------------------------------------------------------
		//	[概要]
		//		レジューム時の処理
		//
		//	[引数]
		//
		//	[戻り値]
		//		なし
		//----------------------------------------------------------------
		void OnResumeHandler(object sender, EventArgs e)
		{
			DBG.MSG("MessagePage.OnResumeHandler\n");
		}

		//----------------------------------------------------------------
		//	[概要]
		//		ボタン押下時の処理
		//
		//	[引数]
		//		sender	：	ハンドラを実行したｵﾌﾞｼﾞｪｸﾄ
		//		e		：	ハンドラの実行条件
		//	[戻り値]
		//		なし
		//----------------------------------------------------------------
		private void OnMenuButtonClick(object sender, EventArgs e)
		{
			// Resets the destination send info and refreshes the received message before leaving,
			// the same sequence the message-button handler uses.
			DispatcherCtrl.ResetDestSendCallInfo();
			DispatcherCtrl.RefreshRecvMsg();
			App.TransitionMenuPage(Xamarin.Forms.Application.Current.MainPage);
		}

		//----------------------------------------------------------------
		//	[概要]
		//		Voice FootボタンタップEvent発生時の処理
		//
		//	[引数]
		//		sender	：	ハンドラを実行したｵﾌﾞｼﾞｪｸﾄ
		//		args	：	イベント引数
		//
		//	[戻り値]
		//		なし
		//
		//----------------------------------------------------------------
		private void OnVoiceButtonClicked(object sender, EventArgs args)
		{
			// Unlike the other footer handlers, this one does not reset the destination send info.
			DispatcherCtrl.RefreshRecvMsg();
			App.SetMainPage(((App)Xamarin.Forms.Application.Current).startPage);
		}

		//----------------------------------------------------------------
		//	[概要]
		//		Message FootボタンタップEvent発生時の処理
		//
		//	[引数]
		//		sender	：	ハンドラを実行したｵﾌﾞｼﾞｪｸﾄ
		//		args	：	イベント引数
		//
		//	[戻り値]
		//		なし
		//
		//----------------------------------------------------------------
		private void OnMessageButtonClicked(object sender, EventArgs args)
		{
			DispatcherCtrl.ResetDestSendCallInfo();
			DispatcherCtrl.RefreshRecvMsg();
			// Targets App's messagePage instance after the same reset sequence as the menu
			// handler.
			App.SetMainPage(((App)Xamarin.Forms.Application.Current).messagePage);
		}

		//----------------------------------------------------------------
		//	[概要]
		//		history画面に遷移
		//	[引数]
		//		sender		:ｾﾝﾀﾞｰ
		//		args		:ｲﾍﾞﾝﾄﾊﾝﾄﾞﾗ
		//	[戻り値]
		//		なし
		//----------------------------------------------------------------
		private void OnHistoryButtonClicked(object sender, EventArgs args)
		{
			DispatcherCtrl.ResetDestSendCallInfo();
			DispatcherCtrl.RefreshRecvMsg();

			// The reset always happens, but navigation is blocked while the provisioning apply has
			// failed.
			if (!cDispatcher.IsProvisioningApplyFailed)
			{
				App.TransitionHistoryPage(Xamarin.Forms.Application.Current.MainPage);
			}
		}

		//----------------------------------------------------------------
		//	[概要]
		//		destination画面に遷移
		//	[引数]
		//		sender		:ｾﾝﾀﾞｰ
		//		args		:ｲﾍﾞﾝﾄﾊﾝﾄﾞﾗ
		//	[戻り値]
		//		なし
		//----------------------------------------------------------------
		private void OndestinationButtonClicked(object sender, EventArgs args)
		{
			DispatcherCtrl.ResetDestSendCallInfo();
			// The reset is unconditional. RefreshRecvMsg and navigation happen only when ID-list
			// selection is enabled and provisioning has not failed.
			if (cDispatcher.idListSel && !cDispatcher.IsProvisioningApplyFailed)
			{
				DispatcherCtrl.RefreshRecvMsg();
				App.TransitionIdlistPage(Xamarin.Forms.Application.Current.MainPage);
			}
		}

		//----------------------------------------------------------------
		//	[概要]
		//		pushボタンがpush or release時に実行される。
		//	[引数]
		//		Args:押下,解放,ｷｬﾝｾﾙの別
		//	[戻り値]
		//		なし
		//----------------------------------------------------------------
		private void OnPttEvent(object sender, PttEventArgs Args)
		{
			DBG.MSG("MessagePage.OnPttEvent(IsMain={0})\n", (Xamarin.Forms.Application.Current.MainPage == this));

			// The PTT service is app-wide, so key events are ignored unless this page is the
			// current main page.
			if (Xamarin.Forms.Application.Current.MainPage != this)
			{
				return;
			}
			switch( Args.keyType )
			{
				case PttEventArgs.KeyType.Ptt:
					// A key-up is handled as a button release, which sends, and a key-down as a
					// press. Any other state does nothing here.
					if ( Args.state == PttEventArgs.State.Up )
					{
						OnSendButtonReleased(this, new EventArgs());
					}
					if ( Args.state == PttEventArgs.State.Down )
					{
						OnSendButtonPressed(this, new EventArgs());
					}
					break;
				// Media keys and unknown key types are only logged.
				case PttEventArgs.KeyType.Media:
				default:
					DBG.MSG("OnPttEvent({0})\n",Args);
					break;
			}
		}

		private void OnDispatcherCtrlEvent(object sender, CDispatcherCtrl.Event Args)
		{
			switch( Args )
			{
				default:
					break;
				// Only PowerChanged is handled. The button image is redrawn on the main thread
				// from the registration state at that moment.
				case CDispatcherCtrl.Event.PowerChanged:
				{
					Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
						MsgButtonImageChange( DispatcherCtrl.IsRegist_Disp() );
	                });
					break;
				}
			}
		}

		//----------------------------------------------------------------
		//	[概要]
		//		Messgae sendボタンがpush時に実行される。
		//	[引数]
		//		なし
		//----------------------------------------------------------------
		private void OnSendButtonPressed(object sender, EventArgs e)
		{
			// Registration is read before RefreshRecvMsg and before the TX check.
			bool isRegist				= DispatcherCtrl.IsRegist_Disp();

			DispatcherCtrl.RefreshRecvMsg();

			// TX許否のみの場合
			if( TxEnableCheck() == 0)
			{
				return;
			}

			if (!isRegist)
			{
				return;
			}
			// The pressed image and flag are set only when registered. MsgButtonImageChange reads
			// this flag to choose the On image.
			msgButton.Source	= ImageSource.FromFile("MsgOnButton.png");
			DispatcherCtrl.SetDispMsgButtonPressed(true);
		}

		//----------------------------------------------------------------
		//	[概要]
		//		Text ONが開いたときに行う作業
		//	[引数]
		//		なし
		//----------------------------------------------------------------
		private void OnSendButtonReleased(object sender, EventArgs e)
		{
			// The pressed flag is cleared first, so any image update below shows the released
			// image.
			bool			isRegist	= DispatcherCtrl.IsRegist_Disp();
			Picker			MsgPicker	= this.MessagePicker;

			DispatcherCtrl.SetDispMsgButtonPressed(false);

			// After stopping a running disconnect timer, registration is re-read, so both the
			// image and the branch below use the state after the stop.
			if( DispatcherCtrl.IsDisconnectTimer() )
			{
				DispatcherCtrl.StopDisconnectTimer();
				isRegist	= DispatcherCtrl.IsRegist_Disp();

				MsgButtonImageChange(isRegist);
			}

			// TX許否のみの場合
			if( TxEnableCheck() == 0)
			{
				return;
			}

			// Both branches send the selected string and then clear the selection to -1, so
			// TxEnableCheck returns 0 until a new message is picked. They differ only in which
			// disabled image is shown and whether it is set before or after the send.
			if (!isRegist)
			{
				DispatcherCtrl.MessageSend((String)MsgPicker.SelectedItem);
				this.MessagePicker.SelectedIndex	= -1;
				msgButton.Source					= ImageSource.FromFile("MsgNoregButton_disable.png");
				return;
			}
			else
			{
				msgButton.Source	= ImageSource.FromFile("MsgOffButton_disable.png");
				DispatcherCtrl.MessageSend((String)MsgPicker.SelectedItem);
				this.MessagePicker.SelectedIndex = -1;
			}
		}

		//----------------------------------------------------------------
		//	[概要]
		//		Text ONがキャンセルされたときに行う作業
		//	[引数]
		//		なし
		//----------------------------------------------------------------
		private void OnSendButtonCanceled(object sender, EventArgs e)
		{
			// Follows the same steps as a release but never sends. When registered and allowed, it
			// restores the Off image.
			bool			isRegist	= DispatcherCtrl.IsRegist_Disp();

			DispatcherCtrl.SetDispMsgButtonPressed(false);

			if( DispatcherCtrl.IsDisconnectTimer() )
			{
				DispatcherCtrl.StopDisconnectTimer();
				isRegist	= DispatcherCtrl.IsRegist_Disp();

				MsgButtonImageChange(isRegist);
			}

			// TX許否のみの場合
			if( TxEnableCheck() == 0)
			{
				return;
			}

			if (!isRegist)
			{
				return;
			}
			msgButton.Source = ImageSource.FromFile("MsgOffButton.png");
			return;
		}

		/// <summary>
		/// Selection affects TxEnableCheck, so any picker change re-evaluates the button image.
		/// </summary>
		private void MsgPickerChanged(object sender, EventArgs e)
		{
			bool isRegist						= DispatcherCtrl.IsRegist_Disp();
			MsgButtonImageChange(isRegist);
		}

		//----------------------------------------------------------------
		//	[概要]
		//		Event発生を通知されたときの処理
		//
		//	[引数]
		//		sender		:ｾﾝﾀﾞｰ
		//		CDispatcherEvent	:ｲﾍﾞﾝﾄ(Event種別)
		//	[戻り値]
		//		なし
		//----------------------------------------------------------------
		private void DispatcherEventHandler(object sender, CDispatcherEvent e)
		{
			// Only RegistOK, RecvVoiceNew, TelCalling and UpdateSpeakerLevel act, each posting its
			// work to the main thread. The listed other types and unknown types are ignored.
			switch( e.EventType )
			{
				case CDispatcherEvent.Type.RegistOK:
					Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
						MsgButtonImageChange(true);
                    });
					break;
				case CDispatcherEvent.Type.RegistError:
				case CDispatcherEvent.Type.AuthOK:
				case CDispatcherEvent.Type.AuthError:
				case CDispatcherEvent.Type.Logout:
				case CDispatcherEvent.Type.NetworkConnect:
				case CDispatcherEvent.Type.NetworkDisconnect:
				case CDispatcherEvent.Type.TalkbackEnd:
				{
					break;
				}
				case CDispatcherEvent.Type.RecvVoiceNew:
					Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
						RecvTel();
					});
					break;
				// An incoming telephone call turns the PTT state off.
				case CDispatcherEvent.Type.TelCalling:
					Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
						// stop send
						App.DispatcherCtrl.SetPttState(CDispatcherCtrl.PttAction.Off);
					});
					break;
				case CDispatcherEvent.Type.ClearDown:
				case CDispatcherEvent.Type.UpdateMicLevel:
				{
					break;
				}
				case CDispatcherEvent.Type.UpdateSpeakerLevel:
					//  speaker level changed
					Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
						// e is captured, so GetDouble is read when the posted action runs.
						UpdateSpeakerLevel(e.GetDouble());
					});
					break;
				default:
					break;
			}
		}

		//----------------------------------------------------------------
		//	[概要]
		//		Image更新処理
		//
		//	[引数]
		//		lv            :ボリューム値
		//	[戻り値]
		//		なし
		//----------------------------------------------------------------
		private bool UpdateSpeakerLevel(double lv)
		{
			// Skipped until the page has a positive height. With lv > 0, the thresholds 1/12, 1/11
			// … 1/2, 1 map to images 1 to 12. For example, 0.3 is not below 0.25 but is below
			// 0.333, so it shows level10. lv ≤ 0 shows level0, lv ≥ 1 leaves the image unchanged,
			// and the result is always true.
			if (this.Height > 0)
			{
				double img_level = 1.0;
				if (lv > 0)
				{
					if (lv < img_level / 12)
					{
						recvGaugeImage.Source = ImageSource.FromFile("recv_level1.png");
					}
					else if (lv < img_level / 11)
					{
						recvGaugeImage.Source = ImageSource.FromFile("recv_level2.png");
					}
					else if (lv < img_level / 10)
					{
						recvGaugeImage.Source = ImageSource.FromFile("recv_level3.png");
					}
					else if (lv < img_level / 9)
					{
						recvGaugeImage.Source = ImageSource.FromFile("recv_level4.png");
					}
					else if (lv < img_level / 8)
					{
						recvGaugeImage.Source = ImageSource.FromFile("recv_level5.png");
					}
					else if (lv < img_level / 7)
					{
						recvGaugeImage.Source = ImageSource.FromFile("recv_level6.png");
					}
					else if (lv < img_level / 6)
					{
						recvGaugeImage.Source = ImageSource.FromFile("recv_level7.png");
					}
					else if (lv < img_level / 5)
					{
						recvGaugeImage.Source = ImageSource.FromFile("recv_level8.png");
					}
					else if (lv < img_level / 4)
					{
						recvGaugeImage.Source = ImageSource.FromFile("recv_level9.png");
					}
					else if (lv < img_level / 3)
					{
						recvGaugeImage.Source = ImageSource.FromFile("recv_level10.png");
					}
					else if (lv < img_level / 2)
					{
						recvGaugeImage.Source = ImageSource.FromFile("recv_level11.png");
					}
					else if (lv < img_level / 1)
					{
						recvGaugeImage.Source = ImageSource.FromFile("recv_level12.png");
					}
				}
				else
				{
					recvGaugeImage.Source = ImageSource.FromFile("level0.png");
				}
			}
			return true;
		}

		//----------------------------------------------------------------
		//	[概要]
		//		Message送信できるかを返す
		//
		//	[引数]
		//	[戻り値]
		//		送信可能な場合は1
		//----------------------------------------------------------------
		private int TxEnableCheck()
		{
			// Returns 0 when the controller refuses TX or no message is selected, and 1 otherwise.
			// Callers compare only against 0.
			if( DispatcherCtrl.TxEnableCheck() == 0 )
			{
				// TX許否されている場合
				return 0;
			}
			// 送信メッセージが未選択の場合
			if( MessagePicker.SelectedIndex == -1 )
			{
				return 0;
			}
			return 1;
		}

		//----------------------------------------------------------------
		//	[概要]
		//		messageボタンの画像を設定
		//
		//	[引数]
		//		isregist		:ﾚｼﾞｽﾄﾘ状態かどうか
		//	[戻り値]
		//		なし
		//----------------------------------------------------------------
		private void MsgButtonImageChange(bool isregist)
		{
			// When TX is impossible, a disabled image is chosen by registration. When TX is
			// possible, a registered button shows On or Off by the pressed flag and an
			// unregistered one shows Noreg.
			if( TxEnableCheck() == 0 )
			{
				if( isregist )
				{
					msgButton.Source = ImageSource.FromFile("MsgOffButton_disable.png");
				}
				else
				{
					msgButton.Source = ImageSource.FromFile("MsgNoregButton_disable.png");
				}
			}
			else
			{
				if (isregist)
				{
					if (!DispatcherCtrl.IsDispMsgButtonPressed())
					{
						msgButton.Source = ImageSource.FromFile("MsgOffButton.png");

					}
					else
					{
						msgButton.Source = ImageSource.FromFile("MsgOnButton.png");
					}
				}
				else
				{
					msgButton.Source = ImageSource.FromFile("MsgNoregButton.png");
				}
			}
		}

		//----------------------------------------------------------------
		//	[概要]
		//		Displayの高さを調整する
		//
		//	[引数]
		//		なし
		//	[戻り値]
		//		なし
		//----------------------------------------------------------------
		private void SetDisplaySize()
		{
			// Caps the display at 31% of the height left after both labels and 35 units, e.g. (700
			// - 50 - 50 - 35) * 0.31 = 175.15. It only shrinks the display and never raises the
			// request.
			double displaymaxheight = (Height - upperlabel.Height - lowerlabel.Height - 35) * 0.31;

			if (Display.Height > displaymaxheight)
			{
				Display.HeightRequest = displaymaxheight;
			}
		}

		//----------------------------------------------------------------
		//	[概要]
		//		表示領域の高さを設定する
		//
		//	[引数]
		//		なし
		//	[戻り値]
		//		なし
		//----------------------------------------------------------------
		private void DisplaySize(object sender, EventArgs e)
		{
			// Uses the same formula as SetDisplaySize, in event-handler form.
			double displaymaxheight = (Height - upperlabel.Height - lowerlabel.Height - 35) * 0.31;

			if (Display.Height > displaymaxheight)
			{
				Display.HeightRequest = displaymaxheight;
			}
		}

		//----------------------------------------------------------------
		//	[概要]
		//		ボタンフレームの高さを設定する
		//
		//	[引数]
		//		なし
		//	[戻り値]
		//		なし
		//----------------------------------------------------------------
		private void SetButtonFrameSize()
		{
			// The default cap is 15% of the remaining height, e.g. (700 - 100 - 35) * 0.15 =
			// 84.75. A nonzero size already stored in the controller overrides it, and both
			// branches store the result, so after the first call the stored value is used.
			double buttonframemaxheight = (Height - upperlabel.Height - lowerlabel.Height - 35) * 0.15;

			if (DispatcherCtrl.GetButtonFrameSize() != 0)
			{
				buttonframemaxheight = DispatcherCtrl.GetButtonFrameSize();
			}

			if (ButtonFrame.Height > buttonframemaxheight)
			{
				ButtonFrame.HeightRequest = buttonframemaxheight;

				// The padding splits the leftover height evenly above and below the image and
				// text, e.g. (84.75 - 30 - 20) / 2 = 17.375. A corner radius of half the height
				// rounds the ends fully.
				double padding = (buttonframemaxheight- HistoryButtonImage.Height- HistoryText.Height)/2;			
				IdlistButton.Padding = padding;
				IdlistButton.CornerRadius = (float)(IdlistButton.Height / 2);

				HistoryButton.Padding = padding;
				HistoryButton.CornerRadius = (float)(HistoryButton.Height / 2);
				DispatcherCtrl.SetButtonFrameSize(buttonframemaxheight);
			}
			else
			{
				IdlistButton.CornerRadius = (float)(IdlistButton.Height / 2);
				HistoryButton.CornerRadius = (float)(HistoryButton.Height / 2);
				DispatcherCtrl.SetButtonFrameSize(buttonframemaxheight);
			}
		}
		//----------------------------------------------------------------
		//	[概要]
		//		ボタンフレームの高さを設定する
		//
		//	[引数]
		//		なし
		//	[戻り値]
		//		なし
		//----------------------------------------------------------------
		private void ButtonFrameSize(object sender, EventArgs e)
		{
			// Event wrapper so layout events can reuse SetButtonFrameSize.
			SetButtonFrameSize();
		}

		//----------------------------------------------------------------
		//	[概要]
		//		Recv Level画像の幅の設定
		//
		//	[引数]
		//		なし
		//	[戻り値]
		//		なし
		//----------------------------------------------------------------
		private void recvLevelSize(object sender, EventArgs e)
		{
			// Keeps the receive gauge at 80% of the page width, the same value OnSizeAllocated
			// sets.
			recvGaugeImage.WidthRequest = Width * 0.8;
		}

		//----------------------------------------------------------------
		//	[概要]
		//		Send Level画像の幅の設定
		//
		//	[引数]
		//		なし
		//	[戻り値]
		//		なし
		//----------------------------------------------------------------
		private void sendLevelSize(object sender, EventArgs e)
		{
			// Applies the same 80% width rule to the send gauge.
			sendGaugeImage.WidthRequest = Width * 0.8;
		}

		//----------------------------------------------------------------
		//	[概要]
		//		MessagePickerのwidthを調整する
		//
		//	[引数]
		//		なし
		//	[戻り値]
		//		なし
		//----------------------------------------------------------------
		private void MessagePickerSize(object sender, EventArgs e)
		{
			// Same width formula as OnSizeAllocated, so the picker fits beside the message button.
			MessagePicker.WidthRequest = this.Width - 40 - msgButton.Width;
		}

		public void OnMessageDisplayRefresh(object sender, CDisplay.DisplayArgs e)
		{
			// States ordered above Max go only to UpdateDisplayMessage and skip everything below,
			// including the send info.
			if( e.Display.State > CDisplay.States.Max )
			{
				UpdateDisplayMessage(e.Display.strMessageText);
				return;
			}

			// Sets the received-message flag and prefixes the text. An empty message leaves
			// exactly "<MSG>", which becomes a single space, and the receive info is then not
			// updated.
			if( e.Display.State == CDisplay.States.MsgRecv)
			{
				CCallInfo recvCallInfo		= e.Display.MsgCallInfo;

				DispatcherCtrl.SetRecvMsg(true);
				displayMessage.Text = String.Format("<MSG>{0}", recvCallInfo.GetMessage());

				if( displayMessage.Text == "<MSG>")
				{
					displayMessage.Text = " ";
				}
				else
				{
					UpdateDisplayRecvInfo(recvCallInfo, e.Display.State);
				}
			}
			else if(e.Display.State == CDisplay.States.MsgSend)
			{
				DispatcherCtrl.SetRecvMsg(false);
				DispatcherCtrl.SetSendMsg(true);
				displayMessage.Text = e.Display.SendCallInfo.GetMessage();
			}
			else if(e.Display.State == CDisplay.States.Recv ||
					e.Display.State == CDisplay.States.RecvandSend ||
					e.Display.State == CDisplay.States.SendandRecv )
			{
				UpdateDisplayRecvInfo(e.Display.RecvCallInfo, e.Display.State);
			}

			// Idle clears the receive line.
			if( e.Display.State == CDisplay.States.Idle )
			{
				ClearDisplayRecvInfo();
			}

			// For states ordered below MsgSend, the message text is blanked only when neither flag
			// is set. A received or sent message therefore stays visible after the state moves on.
			if (e.Display.State != CDisplay.States.MsgSend && e.Display.State != CDisplay.States.MsgRecv)
			{
				if( e.Display.State < CDisplay.States.MsgSend)
				{
					if( !DispatcherCtrl.IsRecvMsg() && !DispatcherCtrl.IsSendMsg() )
					{
						displayMessage.Text = " ";
					}
				}		
			}

			// The send line is refreshed for every state not ordered above Max.
			SetSendDisplayInfo(e.Display.SendCallInfo);
		}

		// ======================================
		// ディスプレイ更新関数
		// ======================================
		//-------------------------------------------------------------------
		//	関数名  : SetSendDisplayInfo
		//	機能    : 送信先情報を表示
		//	引数    : callInfo  :	宛先情報
		//-------------------------------------------------------------------
		private void SetSendDisplayInfo(CCallInfo callInfo)
		{
			string	strDispSend	= " ";
			string	idname;
			string	prefix;
			string	img			= null;

			prefix = "";
			// For telephone calls, the number is shown unless the ID list (looked up with false)
			// has a non-empty name for it. Any telephone call type also sends the app to the start
			// page.
			if (callInfo.CallType == CCallInfo.CallTypes.Tel)
			{
				strDispSend	= prefix + callInfo.TelNumber;
				img			= "telephone.png";

				CProvIdListItemList	List;

				cDispatcher.GetProvIdList().GetIdList(callInfo.CallType, false, out List);
				if (List != null)
				{
					if (List.Get(callInfo.TelNumber, CProvIdListItem.Item.Name, out idname))
					{
						if (idname != "")
						{
							strDispSend = prefix + idname;
						}
					}
				}

				if (DispatcherCtrl.isTelTalking())
				{
					displayRecv.Text = DispatcherCtrl.CreateRecvTelInfo(Properties.Resources.IDS_STRING_TEL_TALKING, callInfo.TelNumber);
				}

				App.SetMainPage(((App)Xamarin.Forms.Application.Current).startPage);
			}
			else if (callInfo.CallType == CCallInfo.CallTypes.All || callInfo.CallType == CCallInfo.CallTypes.Group)
			{
				img = "group.png";
				strDispSend = String.Format("{0} {1:D5}", prefix, callInfo.DstID);
				if (callInfo.CallType == CCallInfo.CallTypes.All)
				{
					strDispSend = prefix + CSettings.Cmd2String(CSettings.Name.call_type, callInfo.CallType);
				}

				if (callInfo.CallType == CCallInfo.CallTypes.Group)
				{
					CProvIdListItemList	List;
					bool				found = false;

					// The group is looked up with false first. Only if it is not found is the list
					// taken with true, and a hit there switches to the talkgroup image.
					cDispatcher.GetProvIdList().GetIdList(callInfo.CallType, false, out List);
					if (List != null)
					{
						if (List.Get(callInfo.DstID.ToString(), CProvIdListItem.Item.Name, out idname))
						{
							found = true;
							if (idname != "")
							{
								strDispSend = prefix + idname;
							}
						}
					}

					if (!found)
					{
						cDispatcher.GetProvIdList().GetIdList(callInfo.CallType, true, out List);
						if (List != null)
						{
							if (List.Get(callInfo.DstID.ToString(), CProvIdListItem.Item.Name, out idname))
							{
								img = "talkgroup.png";
								if (idname != "")
								{
									strDispSend = prefix + idname;
								}
							}
						}
					}
				}
			}
			else if (callInfo.CallType == CCallInfo.CallTypes.Individual)
			{
				// Individual calls use the same padded ID, looked up only in the list taken with
				// true.
				strDispSend	= String.Format("{0} {1:D5}", prefix, callInfo.DstID);
				img			= "individual.png";

				CProvIdListItemList	List;

				cDispatcher.GetProvIdList().GetIdList(callInfo.CallType, true, out List);
				if (List != null)
				{
					if (List.Get(callInfo.DstID.ToString(), CProvIdListItem.Item.Name, out idname))
					{
						if (idname != "")
						{
							strDispSend = prefix + idname;
						}
					}
				}
			}
			else
			{
				// Any other call type shows the no-destination text and leaves img null.
				strDispSend	= String.Format("{0}", Properties.Resources.IDS_STRING_NO_DESTINATION);
			}

			// The TX-inhibit label is prefixed to whatever destination text was built above.
			if (DispatcherCtrl.IsTxInihibit())
			{
				strDispSend	= String.Format("{0} {1}", Properties.Resources.IDS_STRING_TX_INHIBIT, strDispSend);
			}

			// A provisioning failure overrides the text, including the inhibit prefix, and clears
			// the image.
			if (cDispatcher.IsProvisioningApplyFailed)
			{
				strDispSend	= Properties.Resources.IDS_STRING_PROVISIONING_ERROR_DISPLAY;
				img			= null;
			}

			displaySend.Text			= strDispSend;
			displayImage.Source			= ImageSource.FromFile(img);
			SetTxInihibit();

			// The message button image is re-evaluated at the end of every send-info update.
			MsgButtonImageChange(DispatcherCtrl.IsRegist_Disp());
		}

		private void ClearDisplayRecvInfo()
		{
			// A single space rather than an empty string, matching the blank values used elsewhere
			// on this page.
			displayRecv.Text = " ";
		}
	}
}
