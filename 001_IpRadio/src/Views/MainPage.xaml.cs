/*
 * Main push-to-talk page. The constructor takes the shared dispatcher, dispatcher control and
 * settings from App. OnAppearing attaches seven event handlers and syncs the title, labels, gauges
 * and PTT image with current state. OnDisappearing detaches the same seven handlers, so a hidden
 * page stops getting updates. OnSizeAllocated drives the shrink-only sizing helpers, and
 * OnConfigChanged routes each kind of setting change to DispatcherCtrl. Navigation buttons reset
 * the send destination and are blocked while PTT is held or, for most pages, during a telephone
 * call.
 */
using System;
using System.Text;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SkiaSharp.Views.Forms;
using SkiaSharp;
using CyviLix;
using IpRadio.CustomControl;
using IpRadio.Dispatcher;

namespace IpRadio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// The shared dispatcher, dispatcher control and settings objects are taken from App in the
        /// constructor and used by both parts of this class.
        /// </summary>
        private CDispatcher cDispatcher;
        private CDispatcherCtrl DispatcherCtrl;
        private CSettings settings;
        /// <summary>
        /// Mirror of the hands_free_sw setting. It is reloaded on every OnAppearing and written
        /// back when the speaker button is tapped.
        /// </summary>
        private bool speakerPhoneButtonPressed = false;

        public MainPage()
        {
            DBG.MSG("MainPage.MainPage\n");
            InitializeComponent();

            cDispatcher = App.cDispatcher;
            DispatcherCtrl = App.DispatcherCtrl;
            settings = App.Settings;
        }

        /// <summary>
        /// Each subscription made here has a matching removal in OnDisappearing. A handler added
        /// here without its removal would be attached again on every appearance and then run
        /// several times per event.
        /// </summary>
        protected override void OnAppearing()
        {
            DBG.MSG("MainPage.OnAppearing\n");
            ((App)Xamarin.Forms.Application.Current).OnSleepHandler += OnSleepHandler;
            ((App)Xamarin.Forms.Application.Current).OnResumeHandler += OnResumeHandler;
            base.OnAppearing();
            cDispatcher.OnEventUpdateProvisioning += OnUpdateProvisioning;
            cDispatcher.DispatcherEventHandler += DispatcherEventHandler;

            CCallInfo.CallTypes calltype = KEnum.ParseEx<CCallInfo.CallTypes>((string)settings.Get(CSettings.Name.call_type, true), CCallInfo.CallTypes.Individual);
            string dest_id = (string)settings.Get(CSettings.Name.dst_id, false);
            ushort id;
            ushort.TryParse((string)settings.Get(CSettings.Name.dst_id, false), out id);
            ushort timeslot;
            ushort.TryParse((string)settings.Get(CSettings.Name.talkgroup, false),out timeslot);
            // The speaker button reflects the stored hands-free setting each time the page
            // appears.
            speakerPhoneButtonPressed = (bool)settings.Get(CSettings.Name.hands_free_sw, false);
            SetSpeakerPhoneButton();

            SetMuteLabel();
            SetVoxLabel();
            cDispatcher.OnLoginFailure += OnLoginFailure;
            cDispatcher.OnDisplayRefresh += OnDisplayRefresh;
            DispatcherCtrl.OnEventUpdateDispatcherCtrl += OnDispatcherCtrlEvent;
            // Refresh is called after OnDisplayRefresh is attached, so any display event it raises
            // reaches this page.
            cDispatcher.GetDisplay().Refresh();

            // A token failure after initialisation sends the user straight to the login page.
            if(cDispatcher.IsInitialized && cDispatcher.IsTokenFailed)
            {
                ((App)Xamarin.Forms.Application.Current).GotoLoginPage();
            }
            SetIdlistHistoryButton();
            // The message link is shown only when messaging is enabled. OnUpdateProvisioning
            // repeats this check when provisioning changes.
            if(!DispatcherCtrl.IsMsgEnable())
            {
                messageLink.IsVisible = false;
            }
            else
            {
                messageLink.IsVisible = true;
            }
            UpdateMicLevel(DispatcherCtrl.GetMicLevelPercent());
            UpdateSpeakerLevel(DispatcherCtrl.GetSpeakerLevelPercent());

            PttButtonImageChange(DispatcherCtrl.IsRegist_Disp(), DispatcherCtrl.IsPttPush());

            // With the account switch on, the title shows the auth user name; otherwise it shows
            // the fixed voice label.
            if ((bool)settings.Get(CSettings.Name.account_sw, false))
            {
                MainTitle.Text = (string)settings.Get(CSettings.Name.auth_username, false);
            }
            else
            {
                MainTitle.Text = Properties.Resources.IDS_MAIN_LABEL_VOICE;
            }
        }

        /// <summary>
        /// Shows the provisioning or token failure dialog on the UI thread. A token failure or
        /// invalid provisioning files pass the response status on (or -1 when none is given) and
        /// then return to login. Any other failure is shown with status OK and the page stays.
        /// </summary>
        private void OnLoginFailure(object sender, CCfgLoginParams e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (cDispatcher.IsTokenFailed || !cDispatcher.HasValidProvisioningFiles)
                {
                    await ((App)Xamarin.Forms.Application.Current).ShowLoginProvisioningTokenFailure(e?.status ?? (System.Net.HttpStatusCode)(-1));
                    ((App)Xamarin.Forms.Application.Current).GotoLoginPage();
                }
                else
                {
                    await ((App)Xamarin.Forms.Application.Current).ShowLoginProvisioningTokenFailure(System.Net.HttpStatusCode.OK);
                }
            });
        }

        protected override void OnDisappearing()
        {
            DBG.MSG("MainPage.OnDisappearing\n");
            ((App)Xamarin.Forms.Application.Current).OnSleepHandler -= OnSleepHandler;
            ((App)Xamarin.Forms.Application.Current).OnResumeHandler -= OnResumeHandler;
            base.OnDisappearing();

            cDispatcher.OnEventUpdateProvisioning -= OnUpdateProvisioning;
            cDispatcher.DispatcherEventHandler -= DispatcherEventHandler;
            cDispatcher.OnDisplayRefresh -= OnDisplayRefresh;
            DispatcherCtrl.OnEventUpdateDispatcherCtrl -= OnDispatcherCtrlEvent;
            cDispatcher.OnLoginFailure -= OnLoginFailure;
        }
        /// <summary>
        /// Returning true consumes the hardware back press, so it does not leave this page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// Runs on every size change. The sizing helpers only shrink views, so repeated calls
        /// cannot enlarge them.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            DBG.MSG("MainPage.OnSizeAllocated({0}, {1})\n", width, height);
            base.OnSizeAllocated(width, height);
            dalbezaBoxView.WidthRequest = width;
            recvGaugeImage.WidthRequest = Width * 0.8;
            sendGaugeImage.WidthRequest = Width * 0.8;
            SetPttButtonSize();
            SetDisplaySize();
            SetTitleSize();
            SetMuteLabel();
            SetVoxLabel();
        }

        void OnSleepHandler(object sender, System.EventArgs e)
        {
            DBG.MSG("MainPage.OnSleepHandler\n");
        }
        void OnResumeHandler(object sender, System.EventArgs e)
        {
            DBG.MSG("MainPage.OnResumeHandler\n");
        }

        /// <summary>
        /// Provisioning updates can change the ID-list and history buttons and the message setting,
        /// so both are refreshed on the UI thread.
        /// </summary>
        void OnUpdateProvisioning(object sender, CProvConfig cfg)
        {
            DBG.MSG("MainPage.OnUpdateProvisioning\n");
            Device.BeginInvokeOnMainThread(() => 
            {
                SetIdlistHistoryButton();
                if(!DispatcherCtrl.IsMsgEnable())
                {
                    messageLink.IsVisible = false;
                }
                else
                {
                    messageLink.IsVisible = true;
                }
            } );
        }

        /// <summary>
        /// Paints a debug dump of ten call-info slots, the display state and the GPS string. It
        /// auto-sizes text so every line fits the canvas. Each slot prints its source, destination,
        /// type, phone number, priority and talk group only when its type is not None; otherwise
        /// the label stands alone.
        /// </summary>
        void OnCanvasViewPaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            SKImageInfo info = e.Info;
            SKCanvas canvas = e.Surface.Canvas;

            CCallInfo callinfoRecvVoice = cDispatcher.GetRecvVoiceCallInfo();
            CCallInfo callinfoRecvMsg = cDispatcher.GetRecvMsgCallInfo();
            CCallInfo callinfoDestCurrent = cDispatcher.GetDestCurrentCallInfo();
            CCallInfo callinfoDestManual = cDispatcher.GetDestManualCallInfo();
            CCallInfo callinfoDestDefault = cDispatcher.GetDestDefaultCallInfo();
            CCallInfo callinfoDestSend = cDispatcher.GetDestSendCallInfo();

            CCallInfo callinfoSendCtrl = DispatcherCtrl.GetDestSendCallInfo();
            CCallInfo callinfoRecvCtrl = DispatcherCtrl.GetRecvCallInfo();
            CCallInfo callinfoSendSession = cDispatcher.GetSessionSendCallInfo();
            CCallInfo callinfoRecvSession = cDispatcher.GetSessionRecvCallInfo();

            CCallInfo current_call;
            StringBuilder strDebug = new StringBuilder();

            SKPaint textPaint = new SKPaint
            {
                Color = SKColors.Chocolate
            };
            CDisplay disp = cDispatcher.GetDisplay();

            canvas.Clear();

            strDebug.Append("RX(RecvVoice) : ");
            current_call = callinfoRecvVoice;
            if (current_call.CallType != CCallInfo.CallTypes.None)
            {
                strDebug.AppendFormat("{0} -> {1} : {2} (tel:{3})", current_call.SrcID, current_call.DstID, current_call.CallType.ToString(), current_call.TelNumber);
                strDebug.AppendFormat(", Prio:{0}, TG={1}", current_call.Prio, current_call.TalkGroup);
            }
            strDebug.AppendFormat("\n");

            strDebug.Append("RX(Ctrl) : ");
            current_call = callinfoRecvCtrl;
            if (current_call.CallType != CCallInfo.CallTypes.None)
            {
                strDebug.AppendFormat("{0} -> {1} : {2} (tel:{3})", current_call.SrcID, current_call.DstID, current_call.CallType.ToString(), current_call.TelNumber);
                strDebug.AppendFormat(", Prio:{0}, TG={1}", current_call.Prio, current_call.TalkGroup);
            }
            strDebug.AppendFormat("\n");

            strDebug.Append("RX(Session) : ");
            current_call = callinfoRecvSession;
            if (current_call.CallType != CCallInfo.CallTypes.None)
            {
                strDebug.AppendFormat("{0} -> {1} : {2} (tel:{3})", current_call.SrcID, current_call.DstID, current_call.CallType.ToString(), current_call.TelNumber);
                strDebug.AppendFormat(", Prio:{0}, TG={1}", current_call.Prio, current_call.TalkGroup);
            }
            strDebug.AppendFormat("\n");

            strDebug.Append("MSG  : ");
            if (callinfoRecvMsg.CallType != CCallInfo.CallTypes.None)
            {
                strDebug.AppendFormat("{0} -> {1} : {2}",
                    callinfoRecvMsg.SrcID, callinfoRecvMsg.DstID, callinfoRecvMsg.GetMessage());
            }
            strDebug.AppendFormat("\n");

            strDebug.Append("TX(DestSend) : ");
            current_call = callinfoDestSend;
            if (current_call.CallType != CCallInfo.CallTypes.None)
            {
                strDebug.AppendFormat("{0} -> {1} : {2} (tel:{3})", current_call.SrcID, current_call.DstID, current_call.CallType.ToString(), current_call.TelNumber);
                strDebug.AppendFormat(", Prio:{0}, TG={1}", current_call.Prio, current_call.TalkGroup);
            }
            strDebug.AppendFormat("\n");

            strDebug.Append("TX(DestCurrent) : ");
            current_call = callinfoDestCurrent;
            if (current_call.CallType != CCallInfo.CallTypes.None)
            {
                strDebug.AppendFormat("{0} -> {1} : {2} (tel:{3})", current_call.SrcID, current_call.DstID, current_call.CallType.ToString(), current_call.TelNumber);
                strDebug.AppendFormat(", Prio:{0}, TG={1}", current_call.Prio, current_call.TalkGroup);
            }
            strDebug.AppendFormat("\n");

            strDebug.Append("TX(Manual) : ");
                current_call = callinfoDestManual;
            if (current_call.CallType != CCallInfo.CallTypes.None)
            {
                strDebug.AppendFormat("{0} -> {1} : {2} (tel:{3})", current_call.SrcID, current_call.DstID, current_call.CallType.ToString(), current_call.TelNumber);
                strDebug.AppendFormat(", Prio:{0}, TG={1}", current_call.Prio, current_call.TalkGroup);
            }
            strDebug.AppendFormat("\n");

            strDebug.Append("TX(Default) : ");
            current_call = callinfoDestDefault;
            if (current_call.CallType != CCallInfo.CallTypes.None)
            {
                strDebug.AppendFormat("{0} -> {1} : {2} (tel:{3})", current_call.SrcID, current_call.DstID, current_call.CallType.ToString(), current_call.TelNumber);
                strDebug.AppendFormat(", Prio:{0}, TG={1}", current_call.Prio, current_call.TalkGroup);
            }
            strDebug.AppendFormat("\n");

            strDebug.Append("TX(Ctrl) : ");
            current_call = callinfoSendCtrl;
            if (current_call.CallType != CCallInfo.CallTypes.None)
            {
                strDebug.AppendFormat("{0} -> {1} : {2} (tel:{3})", current_call.SrcID, current_call.DstID, current_call.CallType.ToString(), current_call.TelNumber);
                strDebug.AppendFormat(", Prio:{0}, TG={1}", current_call.Prio, current_call.TalkGroup);
            }
            strDebug.AppendFormat("\n");

            strDebug.Append("TX(Session) : ");
            current_call = callinfoSendSession;
            if (current_call.CallType != CCallInfo.CallTypes.None)
            {
                strDebug.AppendFormat("{0} -> {1} : {2} (tel:{3})", current_call.SrcID, current_call.DstID, current_call.CallType.ToString(), current_call.TelNumber);
                strDebug.AppendFormat(", Prio:{0}, TG={1}", current_call.Prio, current_call.TalkGroup);
            }
            strDebug.AppendFormat("\n");

            strDebug.Append("Display  : ");
            strDebug.AppendFormat("sta: {0}", disp.State);
            strDebug.AppendFormat("\n");
            strDebug.Append("GPS  : ");
            // With no GPS string, the extra newline ends the text, so the split yields an empty
            // last element, which is the one removed below.
            if(cDispatcher.gpsNmeaString != null)
            {
                strDebug.AppendFormat("{0}", cDispatcher.gpsNmeaString);
            }
            else
            {
                strDebug.AppendFormat("\n");
            }
            string[] lines = strDebug.ToString().Split('\n');
            // Drops the final element of the split, which is the empty tail whenever the text ends
            // in '\n'.
            System.Array.Resize(ref lines, lines.Length - 1);

            // Measures "A" at the default size, then scales the size so all rows of cap height
            // fill 80% of the canvas height. Example: a 600-high canvas, 12 lines, default size 12
            // and an "A" 9 high give 0.8*600*12/(9*12) = 53.3.
            SKRect bounds = default(SKRect);
            textPaint.MeasureText("A", ref bounds);
            float y = bounds.Height;
            textPaint.TextSize = 0.8f * info.Height * textPaint.TextSize / (y * lines.Length);
            textPaint.MeasureText("A", ref bounds);
            // Offsetting by the measured bounds puts the first glyph's top-left corner at the
            // canvas origin.
            float x = -bounds.Location.X;
            float yy = -bounds.Location.Y;
            for (int i = 0; i < lines.Length; i++)
            {
                canvas.DrawText(lines[i], x, yy, textPaint);
                // Row spacing uses integer division of the canvas height by the line count: 600/12
                // steps 50, but 600/13 steps 46.
                yy += info.Height / lines.Length;
            }
        }

        /// <summary>
        /// Applies one changed setting by calling the matching DispatcherCtrl method. DEST_IP,
        /// SRC_PORT and ACCOUNT are accepted and do nothing. Any other value not listed throws, so
        /// a new CFG_CHANGE member needs its own case here.
        /// </summary>
        public void OnConfigChanged(CFG_CHANGE cfg, EventArgs e = null)
        {
            switch (cfg)
            {
                case CFG_CHANGE.HANDS_FREE: App.DispatcherCtrl.VoicePlayerStart(this); ((App)Xamarin.Forms.Application.Current).UpdateProximitySensor(); break;
                // Switching toggle mode forces PTT off, so no latched transmission survives the
                // mode change.
                case CFG_CHANGE.PTT_TOGGLED: SetPttState(CDispatcherCtrl.PttAction.Off); break;
                case CFG_CHANGE.RECORDING: App.DispatcherCtrl.DispatcherRecordingChange(); break;
                case CFG_CHANGE.BLUETOOTH_HEADSET: App.DispatcherCtrl.VoicePlayerStart(this); break;
                case CFG_CHANGE.VOICE: App.DispatcherCtrl.VoicePlayerVolumeChange(); break;
                case CFG_CHANGE.MICROPHONE: App.DispatcherCtrl.VoiceRecorderVolumeChange(); break;
                case CFG_CHANGE.RINGER_VOLUME: App.DispatcherCtrl.CallInitBeepVolumeChanged(); break;
                case CFG_CHANGE.RINGER_TONE: App.DispatcherCtrl.CallInitBeepTypeChanged(true); break;
                case CFG_CHANGE.MESSAGE_RINGER_VOLUME: App.DispatcherCtrl.MessageBeepVolume(); break;
                case CFG_CHANGE.MESSAGE_RINGER_TONE: App.DispatcherCtrl.MessageBeepType(true); break;
                case CFG_CHANGE.OTHER_RINGER_VOLUME: App.DispatcherCtrl.OtherBeepVolume(); break;
                case CFG_CHANGE.OTHER_RINGER_TONE: App.DispatcherCtrl.OtherBeepType(true); break;
                case CFG_CHANGE.MASTER_RELEASE: App.DispatcherCtrl.SilentModeChanged(); break;
                case CFG_CHANGE.CAL_INIT_VIB_PATTERN: App.DispatcherCtrl.CallInitVibPatternChanged(); break;
                case CFG_CHANGE.MESSAGE_VIB_PATTERN: App.DispatcherCtrl.MessageVibPatternChanged(); break;
                case CFG_CHANGE.OUTPUT_SP_MODE: App.DispatcherCtrl.EnableSpeakerphone(); break;
                case CFG_CHANGE.OUTPUT_SP_DELAY: App.DispatcherCtrl.UpdateOutputDelay(); break;
                case CFG_CHANGE.VOX: App.DispatcherCtrl.DispatcherVoxSwChange(); break;
                case CFG_CHANGE.VOX_ADJUST: App.DispatcherCtrl.DispatcherVoxAdjust(); break;
                case CFG_CHANGE.PTT_ON_TONE_VOLUME: App.DispatcherCtrl.DispatcherPttOnVolume(); break;
                case CFG_CHANGE.PTT_ON_TONE_TYPE: App.DispatcherCtrl.DispatcherPttOnToneType(true); break;
                case CFG_CHANGE.PTT_OFF_TONE_VOLUME: App.DispatcherCtrl.DispatcherPttOffVolume(); break;
                case CFG_CHANGE.PTT_OFF_TONE_TYPE: App.DispatcherCtrl.DispatcherPttOffToneType(true); break;

                case CFG_CHANGE.DEST_IP:
                    break;
                case CFG_CHANGE.SRC_PORT:
                    break;
                case CFG_CHANGE.ACCOUNT:
                    break;

                default:
                    throw new Exception(string.Format("MainPage.OnConfigChanged - not supported {0}", cfg));
            }
        }

        
        /// <summary>
        /// Each navigation handler first resets the send destination and refreshes the receive
        /// message before leaving the page.
        /// </summary>
        void OnMenuButtonClick(object sender, EventArgs e)
        {
            DispatcherCtrl.ResetDestSendCallInfo();
            DispatcherCtrl.RefreshRecvMsg();
            App.TransitionMenuPage(Xamarin.Forms.Application.Current.MainPage);
        }

        /// <summary>
        /// Returns to the start page only while PTT is not held.
        /// </summary>
        void OnVoiceButtonClicked(object sender, EventArgs args)
        {
            DispatcherCtrl.ResetDestSendCallInfo();
            DispatcherCtrl.RefreshRecvMsg();
            if (!DispatcherCtrl.IsPttPush())
            {
                App.SetMainPage(((App)Xamarin.Forms.Application.Current).startPage);
            }
        }
        /// <summary>
        /// Blocked while PTT is held or a telephone call is being placed or talked. The
        /// receive-message flag is cleared before switching, which lets OnDisplayRefresh blank the
        /// message line afterwards.
        /// </summary>
        void OnMessageButtonClicked(object sender, EventArgs args)
        {
            if (!DispatcherCtrl.IsPttPush() && !DispatcherCtrl.IsTelCalling() && !DispatcherCtrl.isTelTalking())
            {
                DispatcherCtrl.SetRecvMsg(false);
                App.SetMainPage(((App)Xamarin.Forms.Application.Current).messagePage);
            }
        }
        void OnHistoryButtonClicked(object sender, EventArgs args)
        {
            DispatcherCtrl.ResetDestSendCallInfo();
            DispatcherCtrl.RefreshRecvMsg();

            if (!DispatcherCtrl.IsPttPush() && !DispatcherCtrl.isTelTalking() && !cDispatcher.IsProvisioningApplyFailed)
            {
                App.TransitionHistoryPage(Xamarin.Forms.Application.Current.MainPage);
            }
        }
        /// <summary>
        /// Opens the ID list only when idListSel is set, PTT is not held, no telephone call is
        /// being talked and provisioning succeeded.
        /// </summary>
        void OndestinationButtonClicked(object sender, EventArgs args)
        {
            DispatcherCtrl.RefreshRecvMsg();
            DispatcherCtrl.ResetDestSendCallInfo();
            if (!DispatcherCtrl.IsPttPush() && cDispatcher.idListSel && !DispatcherCtrl.isTelTalking()  && !cDispatcher.IsProvisioningApplyFailed)
            {
                App.TransitionIdlistPage(Xamarin.Forms.Application.Current.MainPage);
            }
        }


        /// <summary>
        /// Send-side counterpart of UpdateSpeakerLevel, using the same uneven thresholds: lv = 0.3
        /// shows send_level10, and 1 or more leaves the image unchanged.
        /// </summary>
        void UpdateMicLevel(double lv)
        {
            if (Height > 0)
            {
                double w = 1;
                if (lv > 0)
                {
                    if (lv < w / 12)
                    {
                        sendGaugeImage.Source = "send_level1.png";
                    }
                    else if (lv < w / 11)
                    {
                        sendGaugeImage.Source = "send_level2.png";
                    }
                    else if (lv < w / 10)
                    {
                        sendGaugeImage.Source = "send_level3.png";
                    }
                    else if (lv < w / 9)
                    {
                        sendGaugeImage.Source = "send_level4.png";
                    }
                    else if (lv < w / 8)
                    {
                        sendGaugeImage.Source = "send_level5.png";
                    }
                    else if (lv < w / 7)
                    {
                        sendGaugeImage.Source = "send_level6.png";
                    }
                    else if (lv < w / 6)
                    {
                        sendGaugeImage.Source = "send_level7.png";
                    }
                    else if (lv < w / 5)
                    {
                        sendGaugeImage.Source = "send_level8.png";
                    }
                    else if (lv < w / 4)
                    {
                        sendGaugeImage.Source = "send_level9.png";
                    }
                    else if (lv < w / 3)
                    {
                        sendGaugeImage.Source = "send_level10.png";
                    }
                    else if (lv < w / 2)
                    {
                        sendGaugeImage.Source = "send_level11.png";
                    }
                    else if (lv < w / 1)
                    {
                        sendGaugeImage.Source = "send_level12.png";
                    }
                }
                else
                {
                    // With no input level, the lowest bar still shows while PTT is pressed but not
                    // registered. Otherwise the gauge is empty.
                    if(DispatcherCtrl.IsPttPush() && !DispatcherCtrl.IsRegist_Disp())
                    {
                        sendGaugeImage.Source = "send_level1.png";
                    }
                    else
                    {
                        sendGaugeImage.Source = "level0.png";
                    }
                }
            }
        }
    }
}
