/*
 * Handles push-to-talk input from three sources (hardware or VOX key events, the on-screen button,
 * and dispatcher refresh events) and turns them into PttAction requests on DispatcherCtrl. It also
 * renders the page's send line, receive line, message line, level gauges and clear button. The
 * hardware-key path and the button path coordinate through two flags on DispatcherCtrl: the
 * display-button-pressed flag and the key-pressed flag. Whichever source pressed first owns the
 * PTT state, and the other only records its own flag. The ptt_toggle_sw setting is re-read on
 * every event, so a change takes effect on the next press. Most views change in OnDisplayRefresh,
 * which finishes by rebuilding the send line and the PTT image.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using IpRadio.Dispatcher;
using IpRadio.Services;
using CyviLix;

namespace IpRadio.Views
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Maps a level in the range 0..1 onto one of twelve receive-gauge images. The thresholds
        /// are 1/12, 1/11, ... 1/2 and 1, so the bands are not even: level1 covers 0 to about
        /// 0.083, while level12 covers 0.5 to 1. For example, lv = 0.3 fails "&lt; 1/4" (0.25) and
        /// passes "&lt; 1/3" (0.333), so it shows recv_level10. A value of 1 or more matches no
        /// branch and leaves the current image in place.
        /// </summary>
        private void UpdateSpeakerLevel(double lv)
        {
            // Does nothing until the page has a positive height, so calls made before layout leave
            // the image unchanged.
            if (0 < this.Height)
            {
                var img_level = 1.0;
                // Zero, negative and NaN levels all fall to the else branch and show the empty
                // gauge.
                if (lv > 0)
                {
                    if (lv < img_level / 12) recvGaugeImage.Source = "recv_level1.png";
                    else if (lv < img_level / 11) recvGaugeImage.Source = "recv_level2.png";
                    else if (lv < img_level / 10) recvGaugeImage.Source = "recv_level3.png";
                    else if (lv < img_level / 9) recvGaugeImage.Source = "recv_level4.png";
                    else if (lv < img_level / 8) recvGaugeImage.Source = "recv_level5.png";
                    else if (lv < img_level / 7) recvGaugeImage.Source = "recv_level6.png";
                    else if (lv < img_level / 6) recvGaugeImage.Source = "recv_level7.png";
                    else if (lv < img_level / 5) recvGaugeImage.Source = "recv_level8.png";
                    else if (lv < img_level / 4) recvGaugeImage.Source = "recv_level9.png";
                    else if (lv < img_level / 3) recvGaugeImage.Source = "recv_level10.png";
                    else if (lv < img_level / 2) recvGaugeImage.Source = "recv_level11.png";
                    else if (lv < img_level / 1) recvGaugeImage.Source = "recv_level12.png";
                }
                else
                {
                    recvGaugeImage.Source = "level0.png";
                }
            }

        }

        /// <summary>
        /// Chooses the PTT button image from three inputs: whether transmit is allowed
        /// (TxEnableCheck returns nonzero), registration, and whether the mic is active. When
        /// transmit is not allowed, only registration matters and ismic is ignored.
        /// </summary>
        private void PttButtonImageChange(bool isregist, bool ismic)
        {
            if (0 != DispatcherCtrl.TxEnableCheck())
            {
                if (isregist)
                {
                    // Registered and transmit allowed: the on or off image follows the mic state.
                    if (ismic) pttButton.Source = "PttOnButton.png";
                    else pttButton.Source = "PttOffButton.png";
                }
                else
                {
                    pttButton.Source = "PttNoregButton.png";
                }
            }
            else
            {
                if (isregist)
                {
                    // Transmit not allowed: the disabled images are used whatever the mic state
                    // is.
                    pttButton.Source = "PttOffButton_disable.png";
                }
                else
                {
                    pttButton.Source = "PttNoregButton_disable.png";
                }
            }
        }

        /// <summary>
        /// Entry point for PTT key and VOX events. It applies a page-visibility filter, then
        /// dispatches on the key type. Ptt events honour the toggle setting and defer to the
        /// on-screen button. Vox events drive transmit on and off directly. Media and unknown keys
        /// are only logged.
        /// </summary>
        public void OnPttEvent(object sender, PttEventArgs Args)
        {
            DBG.MSG("MainPage.OnPttEvent(IsMain={0})\n", Application.Current.MainPage == this);

            var ptt_toggle_sw = (bool)settings.Get(CSettings.Name.ptt_toggle_sw, false);

            // While another page is shown, only two events get through: a Ptt key Up with toggle
            // mode off, and a Vox Up. Every other event returns. Tracing a Ptt Up with toggle off:
            // the first condition is false, so the event proceeds. Tracing a Vox Up: the first
            // condition is true, the second is false, so the event proceeds. This lets a release
            // that arrives on another page still end transmission.
            if (Application.Current.MainPage != this)//MainPageの表示の時だけ管理する
            {
                if (ptt_toggle_sw || Args.keyType != PttEventArgs.KeyType.Ptt || Args.state != PttEventArgs.State.Up)
                {
                    if (Args.keyType != PttEventArgs.KeyType.Vox || Args.state != PttEventArgs.State.Up)
                    {
                        return;
                    }
                }
            }

            switch (Args.keyType)
            {
                case PttEventArgs.KeyType.Ptt:
                    // When the on-screen button is already held, the button owns the PTT state.
                    // The hardware key then only records its own pressed flag, which the button
                    // handlers check on release.
                    if (DispatcherCtrl.IsDispPttButtonPressed())
                    {
                        if (Args.state == PttEventArgs.State.Up)
                        {
                            DispatcherCtrl.SetPttKeyPressed(false);
                        }
                        else if (Args.state == PttEventArgs.State.Down)
                        {
                            DispatcherCtrl.SetPttKeyPressed(true);
                        }
                    }
                    else
                    {
                        // While VOX is active, the hardware PTT key changes nothing, not even the
                        // key-pressed flag.
                        if (false == cDispatcher.IsVox())
                        {
                            if (0 != DispatcherCtrl.TxEnableCheck())
                            {
                                if (Args.state == PttEventArgs.State.Up)
                                {
                                    // In toggle mode a key release leaves transmission as it is,
                                    // because the toggle happens on the Down event. The pressed
                                    // flag is still cleared.
                                    if (!ptt_toggle_sw)
                                    {
                                        SetPttState(CDispatcherCtrl.PttAction.Off);
                                    }
                                    DispatcherCtrl.SetPttKeyPressed(false);
                                }
                                else if (Args.state == PttEventArgs.State.Down)
                                {
                                    // Toggle mode flips the state on each press; otherwise a press
                                    // turns transmit on.
                                    if (ptt_toggle_sw) SetPttState(CDispatcherCtrl.PttAction.Toggle);
                                    else SetPttState(CDispatcherCtrl.PttAction.On);

                                    DispatcherCtrl.SetPttKeyPressed(true);

                                    DispatcherCtrl.RefreshRecvMsg();
                                }
                            }
                        }
                    }
                    break;
                // VOX events map straight to On or Off. They ignore the toggle setting and the
                // on-screen button flag, and only need transmit to be allowed.
                case PttEventArgs.KeyType.Vox:
                    if (0 != DispatcherCtrl.TxEnableCheck())
                    {
                        if (Args.state == PttEventArgs.State.Up)
                        {
                            SetPttState(CDispatcherCtrl.PttAction.Off);
                        }
                        else if (Args.state == PttEventArgs.State.Down)
                        {
                            SetPttState(CDispatcherCtrl.PttAction.On);
                            DispatcherCtrl.RefreshRecvMsg();
                        }
                    }
                    break;
                case PttEventArgs.KeyType.Media:
                    DBG.MSG("OnPttEvent({0})\n", Args);
                    break;
                default:
                    DBG.MSG("OnPttEvent({0})\n", Args);
                    break;
            }
        }

        /// <summary>
        /// Handles only EventRefreshScreen. The image update is queued onto the UI thread through
        /// BeginInvokeOnMainThread, so this handler can be raised from any thread.
        /// </summary>
        private void OnDispatcherCtrlEvent(Object sender,CDispatcherCtrl.Event Args)
        {
            if (CDispatcherCtrl.Event.EventRefreshScreen == Args)
            {
                Device.BeginInvokeOnMainThread(() => {
                    PttButtonImageChange(DispatcherCtrl.IsRegist_Disp(), DispatcherCtrl.IsPttPush());
                });
            }
        }

        /// <summary>
        /// Wraps DispatcherCtrl.SetPttState. Only the microphone-unavailable error produces
        /// feedback, an alert that is not awaited. Every other return code is ignored here.
        /// </summary>
        private void SetPttState(CDispatcherCtrl.PttAction  pttAction)
        {
            var iRtn = DispatcherCtrl.SetPttState(pttAction);
            if (CDispatcherCtrl.DispCtrlError.DISPCTRL_ERROR_MIC == iRtn) {
                DisplayAlert(Properties.Resources.IDS_STRING_MICROPHONE_NOT_AVAILABLE_TITLE,
                             Properties.Resources.IDS_STRING_MICROPHONE_NOT_AVAILABLE,
                             Properties.Resources.IDS_STRING_MICROPHONE_NOT_AVAILABLE_BUTTON);
            }
        }

        /**PTTボタン押下*/
        private void OnPttButtonPressed(object sender, EventArgs e)
        {
            var ptt_toggle_sw = (bool)settings.Get(CSettings.Name.ptt_toggle_sw, false);
            var isregist = DispatcherCtrl.IsRegist_Disp();

            // A running disconnect timer is stopped by the first press. Registration is then read
            // again, so both the redrawn image and the rest of this method use the state after the
            // stop.
            if (DispatcherCtrl.IsDisconnectTimer())
            {
                DispatcherCtrl.StopDisconnectTimer();
                isregist = DispatcherCtrl.IsRegist_Disp();
                PttButtonImageChange(isregist, DispatcherCtrl.IsPttPush());
            }
            // The pressed flag is set before the transmit check. This way OnPttEvent treats the
            // button as the owner even when transmit is refused.
            DispatcherCtrl.SetDispPttButtonPressed(true);

            DispatcherCtrl.RefreshRecvMsg();

            if (0 == DispatcherCtrl.TxEnableCheck()) return;

            // When unregistered, a press always requests On, whatever the toggle setting.
            if (false == isregist)
            {
                SetPttState(CDispatcherCtrl.PttAction.On);
            }
            else
            {
                // VOX active or hardware key held: the press is ignored, because that source
                // already controls the PTT state.
                if (cDispatcher.IsVox())
                {
                }
                else if (DispatcherCtrl.IsPttKeyPressed())
                {
                }
                else if (!ptt_toggle_sw)
                {
                    SetPttState(CDispatcherCtrl.PttAction.On);
                    Scroll.IsTabStop = false;
                }
            }
        }

        /**PTTボタンを離した*/
        private void OnPttButtonReleased(object sender, EventArgs e)
        {
            var ptt_toggle_sw = (bool)settings.Get(CSettings.Name.ptt_toggle_sw, false);
            var isregist = DispatcherCtrl.IsRegist_Disp();
            // The flag is cleared before the transmit check, so a refused release still hands
            // ownership back to the hardware key.
            DispatcherCtrl.SetDispPttButtonPressed(false);

            if (0 == DispatcherCtrl.TxEnableCheck()) return;

            if (false == isregist)
            {
                SetPttState(CDispatcherCtrl.PttAction.Off);
            }
            else
            {
                if (cDispatcher.IsVox())
                {
                }
                else if (DispatcherCtrl.IsPttKeyPressed())
                {
                }
                else if (ptt_toggle_sw)
                {
                    SetPttState(CDispatcherCtrl.PttAction.Toggle);
                }
                else
                {
                    SetPttState(CDispatcherCtrl.PttAction.Off);
                }
            }
        }

        /**PTTボタンボタンの外に離した*/
        private void OnPttButtonCanceled(object sender, EventArgs e)
        {
            var ptt_toggle_sw = (bool)settings.Get(CSettings.Name.ptt_toggle_sw, false);
            var isregist = DispatcherCtrl.IsRegist_Disp();
            // Same ownership release as OnPttButtonReleased; the transmit check follows.
            DispatcherCtrl.SetDispPttButtonPressed(false);

            if (0 == DispatcherCtrl.TxEnableCheck()) return;

            if (false == isregist)
            {
                SetPttState(CDispatcherCtrl.PttAction.Off);
            }
            else
            {
                if (cDispatcher.IsVox())
                {
                }
                else if (DispatcherCtrl.IsPttKeyPressed())
                {
                }
                else if (!ptt_toggle_sw)
                {
                    SetPttState(CDispatcherCtrl.PttAction.Off);
                }
            }
        }

        /// <summary>
        /// Makes the PTT button square and only ever shrinks it. The limits are 90% of the page
        /// width and 52% of the height left after the two labels and 35 units of spacing. The
        /// smaller limit wins. Example: on a 400x800 page with labels 40 high each, the height
        /// limit is (800-40-40-35)*0.52 = 356.2 and the width limit is 360. If the button is
        /// currently larger than either limit, it becomes 356.2 square.
        /// </summary>
        private void SetPttButtonSize()
        {
            var width = this.Width;
            var height = this.Height;
            //　　表示領域の長さ * 90％
            width = width * 0.9;
            // 　　表示可能領域縦幅　－（Languageラベル＋表示欄ラベル（上）＋表示欄間スペース（下）＋間隔（10 + 25））52% だと完全な円になる
            height = (height - this.upperlabel.Height - this.lowerlabel.Height - 35) * 0.52;
            // No change when the button already fits both limits, so the button never grows back
            // after a later resize.
            if (height < pttButton.Height || width < pttButton.Width)
            {
                if (width < height)
                {
                    this.pttButton.WidthRequest = width;
                    this.pttButton.HeightRequest = width;
                } else
                {
                    this.pttButton.WidthRequest = height;
                    this.pttButton.HeightRequest = height;
                }
            }
        }

        private void PttButtonSize(object sender, EventArgs e)
        {
            SetPttButtonSize();
        }

        /// <summary>
        /// Sizes the bottom button frame to 15% of the same free height used by the PTT and display
        /// sizing, unless DispatcherCtrl already holds a nonzero size. Both branches store the
        /// result back, so after one call with a positive value, later calls reuse the stored size
        /// instead of recomputing it. Example: (800-40-40-35)*0.15 = 102.75.
        /// </summary>
        private void SetButtonFrameSize()
        {
            // 表示可能領域縦幅　－（Languageラベル＋表示欄ラベル＋間隔） 15% 
            var framesize = (this.Height - this.upperlabel.Height - this.lowerlabel.Height - 35) * 0.15;
            // Configの値があければ、それを優先
            if (DispatcherCtrl.GetButtonFrameSize() != 0)
            {
                framesize = DispatcherCtrl.GetButtonFrameSize();
            }

            // Only a frame taller than the target is shrunk. The leftover height, after the
            // history icon and text, is split in half as uniform padding for each of the three
            // buttons.
            if (this.ButtonFrame.Height > framesize)
            {
                //二重でのサイズ設定を回避 framesizeはlayoutの中身情報をもとにセットしているため、この値をもとに再度layoutの中身のサイズを再設定しても意味がないため
                this.ButtonFrame.HeightRequest = framesize;
                var buttonpadding = (framesize - this.HistoryButtonImage.Height - this.HistoryText.Height) / 2;
                this.IdlistButton.Padding = buttonpadding;
                // A corner radius of half the button height rounds the ends fully.
                this.IdlistButton.CornerRadius = (float)(this.IdlistButton.Height / 2);
                this.HistoryButton.Padding = buttonpadding;
                this.HistoryButton.CornerRadius = (float)(this.HistoryButton.Height / 2);
                this.ClrButton.Padding = buttonpadding;
                this.ClrButton.CornerRadius = (float)(this.ClrButton.Height / 2);
                DispatcherCtrl.SetButtonFrameSize(framesize);
            }
            else
            {
                // When no shrink is needed, only the corner radii are refreshed; padding and frame
                // height stay as they are.
                this.IdlistButton.CornerRadius = (float)(this.IdlistButton.Height / 2);
                this.HistoryButton.CornerRadius = (float)(this.HistoryButton.Height / 2);
                this.ClrButton.CornerRadius = (float)(this.ClrButton.Height / 2);
                DispatcherCtrl.SetButtonFrameSize(framesize);
            }
        }

        private void ButtonFrameSize(object sender, EventArgs e)
        {
            SetButtonFrameSize();
        }

        /// <summary>
        /// Caps the display area at 31% of the free height and only shrinks it. Example:
        /// (800-40-40-35)*0.31 = 212.35.
        /// </summary>
        private void SetDisplaySize()
        {
            // 表示可能領域縦幅　－（Languageラベル＋表示欄ラベル＋間隔） 31% 
            var displaysize = (this.Height - this.upperlabel.Height - this.lowerlabel.Height - 35) * 0.31;
            if (this.Display.Height > displaysize)
            {
                this.Display.HeightRequest = displaysize;
            }

        }

        /// <summary>
        /// Size-changed handler that repeats the SetDisplaySize calculation inline.
        /// </summary>
        private void DisplaySize(object sender, EventArgs e)
        {
            // 表示可能領域縦幅　－（Languageラベル＋表示欄ラベル＋間隔） 31% 
            var displaysize = (this.Height - this.upperlabel.Height - this.lowerlabel.Height - 35) * 0.31;
            if (this.Display.Height > displaysize)
            {
                this.Display.HeightRequest = displaysize;
            }
        }

        /// <summary>
        /// Keeps the receive gauge at 80% of the page width.
        /// </summary>
        private void recvLevelSize(object sender, EventArgs e)
        {
            this.recvGaugeImage.WidthRequest = this.Width * 0.8;
        }

        private void sendLevelSize(object sender, EventArgs e)
        {
            this.sendGaugeImage.WidthRequest = this.Width * 0.8;
        }

        /// <summary>
        /// The button is enabled only during a telephone conversation, which OnDisplayRefresh sets.
        /// The check stops a disabled button from acting.
        /// </summary>
        private void OnClrButtonClicked(object sender, System.EventArgs e)
        {
            if (true == ClrButton.IsEnabled)
            {
                DispatcherCtrl.ClearDown();
                // If VOX is active, it is stopped while the send destination is reset. It is
                // started again only if IsVox still reports true after the stop.
                if (cDispatcher.IsVox())
                {
                    cDispatcher.VoxStop();
                }
                DispatcherCtrl.ResetDestSendCallInfo();
                if (cDispatcher.IsVox())
                {
                    cDispatcher.VoxStart();
                }
                DispatcherCtrl.RefreshRecvMsg();
            }
        }

        /// <summary>
        /// Redraws the display from a dispatcher display snapshot. States above Max carry only a
        /// text message: they replace the message line and return at once. For other states, the
        /// clear button and the message link follow the telephone state first. Then the state picks
        /// the receive or message content. Finally the send line and VOX label are always rebuilt.
        /// </summary>
        public void OnDisplayRefresh(object sender, CDisplay.DisplayArgs e)
        {
            if (IpRadio.Dispatcher.CDisplay.States.Max < e.Display.State) {
                UpdateDisplayMessage(e.Display.strMessageText);
                return;
            }

            // The clear button is enabled, and drawn in the on color, only while a telephone call
            // is being talked.
            if(DispatcherCtrl.isTelTalking()) {
                ClrButton.BorderColor = (Color)Xamarin.Forms.Application.Current.Resources["MainCdBtnOn"];
                ClrButtonImage.TintColor = (Color)Xamarin.Forms.Application.Current.Resources["MainCdBtnOn"];
                ClrButton.IsEnabled = true;
            }
            else {
                ClrButton.BorderColor = (Color)Xamarin.Forms.Application.Current.Resources["MainCdBtnOff"];
                ClrButtonImage.TintColor = (Color)Xamarin.Forms.Application.Current.Resources["MainCdBtnOff"];
                ClrButton.IsEnabled = false;
            }

            // The message link is greyed out and disabled while a telephone call is received or
            // being placed.
            if ((null != e.Display.RecvCallInfo) && (e.Display.RecvCallInfo.CallType == CCallInfo.CallTypes.Tel)) {
                messageImage.TintColor = (Color)Xamarin.Forms.Application.Current.Resources["CmnBackBlack"];
                messageLabel.TextColor = (Color)Xamarin.Forms.Application.Current.Resources["CmnBackBlack"];
                messageImage.IsEnabled = false;
                messageLabel.IsEnabled = false;
            }
            else if (DispatcherCtrl.IsTelCalling() == true)
            {
                messageImage.TintColor = (Color)Xamarin.Forms.Application.Current.Resources["CmnBackBlack"];
                messageLabel.TextColor = (Color)Xamarin.Forms.Application.Current.Resources["CmnBackBlack"];
                messageImage.IsEnabled = false;
                messageLabel.IsEnabled = false;
            }
            else
            {
                messageImage.TintColor = (Color)Xamarin.Forms.Application.Current.Resources["CmnUnselected"];
                messageLabel.TextColor = (Color)Xamarin.Forms.Application.Current.Resources["CmnUnselected"];
                messageImage.IsEnabled = true;
                messageLabel.IsEnabled = true;
            }
            // A received message sets the receive-message flag and shows "<MSG>" followed by the
            // text.
            if (IpRadio.Dispatcher.CDisplay.States.MsgRecv == e.Display.State) {
                DispatcherCtrl.SetRecvMsg(true);
                CCallInfo MsgCallInfo = e.Display.MsgCallInfo;
                displayMessage.Text = String.Format("<MSG>{0}", e.Display.MsgCallInfo.GetMessage());
                // Text of exactly "<MSG>" means GetMessage gave an empty string or null, since
                // String.Format writes null as empty. The line is then blanked and the sender info
                // is skipped.
                if (displayMessage.Text == "<MSG>") {
                    displayMessage.Text = " ";
                }
                else {
                    // UpdateDisplayRecvInfo appends "(sender)" to displayMessage, so it must run
                    // after the text is set above.
                    UpdateDisplayRecvInfo(e.Display.MsgCallInfo, e.Display.State);
                }
            }
            else if (IpRadio.Dispatcher.CDisplay.States.MsgSend == e.Display.State) {
                // A sent message clears the receive flag and sets the send flag, so the message
                // line then shows the outgoing text.
                DispatcherCtrl.SetRecvMsg(false);
                DispatcherCtrl.SetSendMsg(true);
                displayMessage.Text = e.Display.SendCallInfo.GetMessage();
            }
            else if (IpRadio.Dispatcher.CDisplay.States.Max < e.Display.State) {
                UpdateDisplayMessage(e.Display.strMessageText);
            }
            else if (IpRadio.Dispatcher.CDisplay.States.Recv == e.Display.State
                     || IpRadio.Dispatcher.CDisplay.States.RecvandSend == e.Display.State
                     || IpRadio.Dispatcher.CDisplay.States.SendandRecv == e.Display.State) {
                UpdateDisplayRecvInfo(e.Display.RecvCallInfo, e.Display.State);
            }
            else if (IpRadio.Dispatcher.CDisplay.States.Ready == e.Display.State) {
                ClearDisplayRecvInfo();
            }

            // For ordinary voice states the message line is blanked only when neither message flag
            // is set. A received or sent message therefore stays visible across voice state
            // changes until those flags are cleared elsewhere.
            if ((IpRadio.Dispatcher.CDisplay.States.MsgSend != e.Display.State) &&
                (IpRadio.Dispatcher.CDisplay.States.MsgRecv != e.Display.State) &&
                (IpRadio.Dispatcher.CDisplay.States.Max > e.Display.State) &&
                (false == DispatcherCtrl.IsRecvMsg()) &&
                (false == DispatcherCtrl.IsSendMsg())) {
                displayMessage.Text = " ";
            }
            SetSendDisplayInfo(e.Display.SendCallInfo);
            SetVoxLabel();
        }

        /// <summary>
        /// Builds the send line and its icon from the current destination call. The first lookup is
        /// in the ID list fetched with false; Group destinations fall back to the list fetched with
        /// true. A nonempty name replaces the number. Transmit inhibit prefixes the text, and a
        /// provisioning failure replaces it entirely. The method ends by refreshing the PTT image,
        /// so every display refresh also updates the button.
        /// </summary>
        private void SetSendDisplayInfo(CCallInfo callInfo)
        {
            var strDispSend = " ";
            var image = "";
            var strName = "";
            // prefix is always empty here. Numeric IDs therefore start with a space: DstID 42
            // becomes " 00042" through {1:D5}.
            var prefix = "";
            if (callInfo.CallType == CCallInfo.CallTypes.Tel)
            {
                strDispSend = prefix + callInfo.TelNumber;
                image = "telephone.png";
                CProvIdListItemList ItemList;
                cDispatcher.GetProvIdList().GetIdList(callInfo.CallType, false, out ItemList);
                if ((null != ItemList) && ItemList.Get(callInfo.TelNumber, CProvIdListItem.Item.Name, out strName) && ("" != strName))
                {
                    strDispSend = prefix + strName;
                }
                // While talking on the telephone, the receive line is overwritten with the talking
                // text for the destination number.
                if (DispatcherCtrl.isTelTalking())
                {
                    displayRecv.Text = DispatcherCtrl.CreateRecvTelInfo(Properties.Resources.IDS_STRING_TEL_TALKING, callInfo.TelNumber);
                }
            }
            else if ((callInfo.CallType == CCallInfo.CallTypes.All) || (callInfo.CallType == CCallInfo.CallTypes.Group))
            {
                image = "group.png";
                strDispSend = String.Format("{0} {1:D5}", prefix, callInfo.DstID);
                if (callInfo.CallType == CCallInfo.CallTypes.All)
                {
                    strDispSend = prefix + CSettings.Cmd2String(CSettings.Name.call_type, callInfo.CallType);
                }
                if (callInfo.CallType == CCallInfo.CallTypes.Group)
                {
                    CProvIdListItemList ItemList;
                    // found becomes true as soon as the ID exists in the first list, even if its
                    // name is empty. That stops the fallback lookup.
                    var found = false;
                    cDispatcher.GetProvIdList().GetIdList(callInfo.CallType, false, out ItemList);
                    if (ItemList != null)
                    {
                        if (ItemList.Get(callInfo.DstID.ToString(), CProvIdListItem.Item.Name, out strName))
                        {
                            found = true;
                            if ("" != strName)
                            {
                                strDispSend = prefix + strName;
                            }
                        }
                    }
                    if (!found)
                    {
                        cDispatcher.GetProvIdList().GetIdList(callInfo.CallType, true, out ItemList);
                        if (ItemList != null)
                        {
                            if (ItemList.Get(callInfo.DstID.ToString(), CProvIdListItem.Item.Name, out strName))
                            {
                                // An ID found only in the second list switches the icon to
                                // talkgroup.png.
                                image = "talkgroup.png";
                                if ("" != strName)
                                {
                                    strDispSend = prefix + strName;
                                }
                            }
                        }
                    }
                }
            }
            else if (callInfo.CallType == CCallInfo.CallTypes.Individual)
            {
                strDispSend = String.Format("{0} {1:D5}", prefix, callInfo.DstID);
                image = "individual.png";
                CProvIdListItemList ItemList;
                cDispatcher.GetProvIdList().GetIdList(callInfo.CallType, true, out ItemList);
                if (ItemList != null)
                {
                    if (ItemList.Get(callInfo.DstID.ToString(), CProvIdListItem.Item.Name, out strName) && ("" != strName))
                    {
                        strDispSend = prefix + strName;
                    }
                }
            }
            else
            {
                    // Any other call type shows the no-destination text.
                    strDispSend = String.Format("{0}",Properties.Resources.IDS_STRING_NO_DESTINATION);
            }

            if (DispatcherCtrl.IsTxInihibit())
            {
                strDispSend = String.Format("{0} {1}",Properties.Resources.IDS_STRING_TX_INHIBIT,strDispSend);
            }
            // Provisioning failure wins over everything above and removes the icon.
            if (cDispatcher.IsProvisioningApplyFailed) {
                strDispSend = Properties.Resources.IDS_STRING_PROVISIONING_ERROR_DISPLAY;
                image = null;
            }
            displaySend.Text = strDispSend;
            displayImage.Source = image;
            PttButtonImageChange(DispatcherCtrl.IsRegist_Disp(), DispatcherCtrl.IsPttPush());
        }

        /** 受信表示欄をクリア*/
        private void ClearDisplayRecvInfo()
        {
            displayRecv.Text = " ";
        }

        /// <summary>
        /// Builds the receive-line text, and a shorter message form used only for received
        /// messages. Group and All calls show the destination, then the source in brackets, then
        /// any telephone number in brackets. Names from the ID lists replace numbers where found.
        /// Example: a Group call to 120 from source 7 with no names gives "&lt;receiving text&gt;
        /// 00120 [00007]" and message "00120 [00007]". Telephone calls use CreateRecvTelInfo, and
        /// their message form stays " ".
        /// </summary>
        private void UpdateDisplayRecvInfo(CCallInfo callInfo, CDisplay.States State)
        {
            var text = " ";
            var strName = "";
            var message = " ";
            var strRecv = Properties.Resources.IDS_STRING_RECEIVING;
            if (callInfo.CallType == CCallInfo.CallTypes.Tel)
            {
                text = DispatcherCtrl.CreateRecvTelInfo(Properties.Resources.IDS_STRING_TEL_TALKING, callInfo.TelNumber);
            }
            else if ((callInfo.CallType == CCallInfo.CallTypes.All) || (callInfo.CallType == CCallInfo.CallTypes.Group))
            {
                text = String.Format("{0} {1:D5}", strRecv, callInfo.DstID);
                message = String.Format("{0:D5}", callInfo.DstID);
                if (callInfo.CallType == CCallInfo.CallTypes.All)
                {
                    text = strRecv+CSettings.Cmd2String(CSettings.Name.call_type, callInfo.CallType);
                    message = CSettings.Cmd2String(CSettings.Name.call_type, callInfo.CallType);
                }
                if (callInfo.CallType == CCallInfo.CallTypes.Group)
                {
                    CProvIdListItemList ItemList;
                    var found = false;
                    cDispatcher.GetProvIdList().GetIdList(callInfo.CallType, false, out ItemList);
                    if (ItemList != null)
                    {
                        if (ItemList.Get(callInfo.DstID.ToString(), CProvIdListItem.Item.Name, out strName))
                        {
                            found = true;
                            if ("" != strName)
                            {
                                text = strRecv + strName;
                                message = strName;
                            }
                        }
                    }
                    // Fallback to the list fetched with true, used only when the first list has no
                    // entry for the destination.
                    if (!found)
                    {
                        cDispatcher.GetProvIdList().GetIdList(callInfo.CallType, true, out ItemList);
                        if (ItemList != null)
                        {
                            if (ItemList.Get(callInfo.DstID.ToString(), CProvIdListItem.Item.Name, out strName))
                            {
                                if (("" != strName)&&("" != strName)) {
                                    text = strRecv + strName;
                                    message = strName;
                                }
                            }
                        }
                    }
                }

                // The source is appended only for positive IDs. A name from the individual list
                // fetched with false is used; otherwise the five-digit padded ID is.
                if (0 < callInfo.SrcID)
                {
                    CProvIdListItemList ItemList;
                    cDispatcher.GetProvIdList().GetIdList(CCallInfo.CallTypes.Individual, false, out ItemList);
                    if (ItemList != null)
                    {
                        if (ItemList.Get(callInfo.SrcID.ToString(), CProvIdListItem.Item.Name, out strName) && (""!=strName))
                        {
                            text = String.Format("{0} [{1}]", text, strName);
                            message = String.Format("{0} [{1}]", message, strName);
                        }
                        else
                        {
                            text = String.Format("{0} [{1:D5}]", text, callInfo.SrcID);
                            message = String.Format("{0} [{1:D5}]", message, callInfo.SrcID);
                        }
                    }
                    else
                    {
                        text = String.Format("{0} [{1:D5}]", text, callInfo.SrcID);
                        message = String.Format("{0} [{1:D5}]", message, callInfo.SrcID);
                    }
                }
                // A nonempty telephone number is appended, replaced by its name when the Tel list
                // has one.
                if ((null != callInfo.TelNumber) && (String.Empty != callInfo.TelNumber))
                {
                    CProvIdListItemList ItemList;
                    cDispatcher.GetProvIdList().GetIdList(CCallInfo.CallTypes.Tel, false, out ItemList);
                    if ((null != ItemList) && ItemList.Get(callInfo.TelNumber, CProvIdListItem.Item.Name, out strName) && (""!=strName))
                    {
                        text = String.Format("{0} [{1}]", text, strName);
                        message = String.Format("{0} [{1}]", message, strName);
                    }
                    else
                    {
                        text = String.Format("{0} [{1}]", text, callInfo.TelNumber);
                        message = String.Format("{0} [{1}]", message, callInfo.TelNumber);
                    }
                }
            }
            else if (callInfo.CallType == CCallInfo.CallTypes.Individual)
            {
                // Individual calls show the source ID, not the destination, looked up in the list
                // fetched with true.
                text = String.Format("{0} {1:D5}", strRecv, callInfo.SrcID);
                message = String.Format("{0:D5}", callInfo.SrcID);
                CProvIdListItemList ItemList;
                cDispatcher.GetProvIdList().GetIdList(callInfo.CallType, true, out ItemList);
                if (ItemList != null)
                {
                    if (ItemList.Get(callInfo.SrcID.ToString(), CProvIdListItem.Item.Name, out strName) && ("" != strName))
                    {
                        text = strRecv + strName;
                        message = strName;
                    }
                }
            }
            // For a received message, the short form is appended to the "<MSG>" text set by
            // OnDisplayRefresh. The receive line is set in both branches.
            if (State == CDisplay.States.MsgRecv)
            {
                displayMessage.Text += "(" + message + ")";
                displayRecv.Text = text;
            }
            else
            {
                displayRecv.Text = text;
            }
        }

        private void UpdateDisplayMessage(string strMsg)
        {
            displayMessage.Text = strMsg;
        }

        /// <summary>
        /// The color is set from the inverted flag before the flag itself flips, so the button
        /// already shows the new state. The new value is persisted, and the start page is told
        /// about hands-free and the four volume settings, so playback and beep volumes are
        /// re-applied for the new output.
        /// </summary>
        private void OnSpeakerPhoneButtonTapped(object sender, EventArgs e)
        {
            SetSpeakerPhoneColor(!this.speakerPhoneButtonPressed);
            DispatcherCtrl.RefreshRecvMsg();

                if (false == speakerPhoneButtonPressed)
                {
                    speakerPhoneButtonPressed = true;
                }
                else
                {
                    speakerPhoneButtonPressed = false;
                }

                settings.Set(CSettings.Name.hands_free_sw, speakerPhoneButtonPressed);
                App AppInst = Application.Current as App;
                AppInst.startPage.OnConfigChanged(MainPage.CFG_CHANGE.HANDS_FREE, null);
                AppInst.startPage.OnConfigChanged(MainPage.CFG_CHANGE.VOICE, null);
                AppInst.startPage.OnConfigChanged(MainPage.CFG_CHANGE.RINGER_VOLUME, null);
                AppInst.startPage.OnConfigChanged(MainPage.CFG_CHANGE.MESSAGE_RINGER_VOLUME, null);
                AppInst.startPage.OnConfigChanged(MainPage.CFG_CHANGE.OTHER_RINGER_VOLUME, null);
        }

        /// <summary>
        /// Redraws the speaker button from the stored flag without changing it.
        /// </summary>
        private void SetSpeakerPhoneButton()
        {
            SetSpeakerPhoneColor(this.speakerPhoneButtonPressed);
        }

        private void SetSpeakerPhoneColor(bool enable)
        {
            if (true == enable)
            {
                SpeakerPhoneButton.TintColor = (Color)Xamarin.Forms.Application.Current.Resources["CmnSpeakerOn"];
            }
            else
            {
                SpeakerPhoneButton.TintColor = (Color)Xamarin.Forms.Application.Current.Resources["CmnSpeakerOff"];
            }
        }
    }
}
