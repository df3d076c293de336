/*
 * Connects the radio dispatcher engine to the UI. It handles each dispatcher event in one switch,
 * keeps the current send destination, the last received call and the talkback (reply) target, and
 * passes each change to the dispatcher's display. The destination follows a precedence. While PTT
 * is held, or a manual pick is less than 15 s old, it is left alone; otherwise an incoming call, a
 * talkback target or the provisioned default fills it. A 100 ms timer counts down millisecond
 * counters for transient screen messages, the manual-pick window and two disconnect grace periods,
 * with -1 meaning idle. Stored settings are shaped by volume curves and platform offsets and
 * forwarded to the dispatcher, and history and ID lists are cached as UI item lists that are
 * rebuilt on demand.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Threading.Tasks;
using CyviLix;
using IpRadio.Dispatcher;
using IpRadio.Services;
using IpRadio.Properties;

namespace IpRadio.Dispatcher
{
    /// <summary>
    /// The constructor subscribes to App.cDispatcher, so that dispatcher must exist before an
    /// instance is created. Per-instance state lives below, while the dispatcher and the settings
    /// are shared through App.
    /// </summary>
    public class CDispatcherCtrl
    {
        #pragma warning disable 67
        /// <summary>
        /// EventRefreshScreen and PowerChanged are aliases of DisconTimerExpired, so a subscriber
        /// gets the same value whichever name is used and cannot tell them apart. The code here
        /// only raises DisconTimerExpired.
        /// </summary>
        public enum Event
        {
            DisconTimerExpired,      // エラーを扱う
            EventRefreshScreen = DisconTimerExpired,
            PowerChanged = DisconTimerExpired,
        }
        #pragma warning restore 67

        /// <summary>
        /// Requested PTT change for SetPttState. Off ends a transmission in progress, On starts one
        /// if allowed, and Toggle does the opposite of the dispatcher's current PTT state.
        /// </summary>
        public enum PttAction
        {
            Off, On, Toggle
        }

        /// <summary>
        /// Result of SetPttState. DISPCTRL_ERROR_MIC comes back only when the dispatcher refused to
        /// start sending; a start blocked by transmit inhibit or by a missing connection still
        /// returns NONE.
        /// </summary>
        public enum DispCtrlError
        {
            DISPCTRL_ERROR_NONE = 0,
            DISPCTRL_ERROR_MIC = 1,
        }

        // イベント通知
        public event EventHandler<Event> OnEventUpdateDispatcherCtrl;
        /// <summary>
        /// Both are read through App on every access rather than cached, so each use sees the
        /// application's current dispatcher and settings objects.
        /// </summary>
        private static CDispatcher Dispatcher { get => App.cDispatcher; }
        private static CSettings settings { get => App.Settings; }

        /// <summary>
        /// Holds the provisioned standby_call value and is true until the first provisioning
        /// update. When true, and the LCD mode shows the transmit side, a PTT push or a message
        /// send stores the current destination as the dispatcher default.
        /// </summary>
        private bool standbyCall = true;
        /// <summary>
        /// Set on RegistOK and cleared on RegistError and Logout. IsRegist_Disp widens it with the
        /// disconnect grace counters.
        /// </summary>
        private bool now_isregist;            // 登録中かどうか
        /// <summary>
        /// Follows the MicCaptureStart and MicCaptureEnd events. While it is true,
        /// ResetDestSendCallInfo leaves the destination untouched, and RegistOK won't start VOX
        /// capture again.
        /// </summary>
        private bool now_ismic;               // 音声キャプチャリング中(mic)かどうか
        /// <summary>
        /// Provisioned tx_inhibit. When on, SetPttState and MessageSend never start a transmission,
        /// and TxEnableCheck reports 0.
        /// </summary>
        private bool isTxInhibit;
        /// <summary>
        /// Provisioned LCD destination mode. Only all, txrx and tx let a PTT push or message send
        /// copy the destination into the dispatcher default.
        /// </summary>
        private CProvConfig.LcdDestMode destLcd;
        /// <summary>
        /// The on-screen PTT button and the physical PTT key are tracked separately. RecvClearDown
        /// leaves PTT alone while the physical key is held.
        /// </summary>
        private bool pttButtonPressed;
        private bool pttKeyPressed;
        private CDate cdate = new CDate();
        /// <summary>
        /// While set, the expiry of a status or send message redraws the received message on top of
        /// the normal screen.
        /// </summary>
        private bool RecvMsgFrag;             // メッセージ受信中フラグ
        private bool SendMsgFrag;             // メッセージ送信中フラグ
        /// <summary>
        /// Becomes true after the first successful registration and false on logout. The disconnect
        /// grace timers arm only while it is true, and VOX microphone capture is started only on
        /// the first RegistOK.
        /// </summary>
        private bool first_regist;            // 接続始めかどうか
        /// <summary>
        /// Cached display items, one list per history kind. SetHistory rebuilds a list in place and
        /// AddHistory appends to it; both return the same list instance.
        /// </summary>
        private List<HistoryItem> SendHistoryListData = new List<HistoryItem>();
        private List<HistoryItem> RecvHistoryListData = new List<HistoryItem>();
        private List<HistoryItem> SendMsgHistoryListData = new List<HistoryItem>();
        private List<HistoryItem> RecvMsgHistoryListData = new List<HistoryItem>();
        private List<HistoryItem> SendTelHistoryListData = new List<HistoryItem>();
        private List<HistoryItem> RecvTelHistoryListData = new List<HistoryItem>();
        private List<HistoryItem> RecordHistoryListData = new List<HistoryItem>();
        /// <summary>
        /// Holds the history item the UI last chose through SaveHistoryEntry. PageHistorytype
        /// records the kind last passed to AddHistory.
        /// </summary>
        public HistoryItem historyEntry;
        public HistoryTypes PageHistorytype;
        /// <summary>
        /// Cached destination choice lists, one per call type. SetIDlist rebuilds them on each
        /// provisioning update, and GetIDLists hands them out as they are.
        /// </summary>
        private List<IDListItem> AllListData = new List<IDListItem>();
        private List<IDListItem> IndiListData = new List<IDListItem>();
        private List<IDListItem> GroupListData = new List<IDListItem>();
        private List<IDListItem> TelListData = new List<IDListItem>();
        /// <summary>
        /// Target of the next PTT or message. A CallType of None makes TxEnableCheck refuse
        /// transmission.
        /// </summary>
        private CCallInfo destSendCallInfo = new CCallInfo();
        /// <summary>
        /// Last received call. A CallType of None means nothing is being received, which is what
        /// IsRecvCallInfo and IsTelRecv test.
        /// </summary>
        private CCallInfo RecvCallInfo = new CCallInfo();
        /// <summary>
        /// Reply target. It is built from the last received call, with source and destination
        /// reversed for individual and phone calls, or copied from a finished transmission. A
        /// CallType of None means there is no talkback target.
        /// </summary>
        private CCallInfo TalkBackCallInfo = new CCallInfo();
        // TAC応答用タイマ
        private KNmTimer timer100ms = new KNmTimer();
        /// <summary>
        /// Tick count since construction. Each tick stands for timer100msInterval milliseconds,
        /// which every countdown below subtracts.
        /// </summary>
        private long timer100msCounter = 0;
        private readonly int timer100msInterval = 100;      // 100 ms

        /// <summary>
        /// Each countdown holds the remaining milliseconds and is -1 when idle. A tick subtracts
        /// 100 only while the value is above zero, so 0 or below is a finished state that stays
        /// until re-armed. For example, 5000 lasts 50 ticks, about 5 s.
        /// </summary>
        private int TacRespDispUpdateCount = -1;
        private readonly int TacDispCount = 5000;
        private int SendMsgDispUpdateCount = -1;
        private readonly int SendMsgDispCount = 2000;
        /// <summary>
        /// Window after a manual destination pick during which incoming calls don't replace the
        /// destination. 15000 is 150 ticks, after which UpdateDestSendCallInfo reverts the
        /// destination.
        /// </summary>
        private int ManualDestSet = -1;
        private readonly int ManualDestCount = 15000;
        /// <summary>
        /// Grace periods after a network drop (20000 ms) or a registration error (2000 ms). During
        /// them IsRegist_Disp still reports registered, and expiry raises DisconTimerExpired.
        /// </summary>
        private int NetworkDisconnectUpdateCount = -1;
        private readonly int NetworkDisconnectCount = 20000;
        private int RegistDisconnectUpdateCount = -1;
        private readonly int RegistDisconnectCount = 2000;
        double ButtonFrameSize;
        private bool now_msg_press;

        private string strSendInfo = string.Empty;
        private string strRecvInfo = string.Empty;
        private string strMsgInfo = string.Empty;

        /// <summary>
        /// Resolved through the Xamarin.Forms DependencyService when the instance is constructed.
        /// </summary>
        public IPttEventService pttEventService = DependencyService.Get<IPttEventService>();

        //-----------------------------------------------------------------------------
        // コンストラクタ
        //----------------------------------------------------------------------------
        // 初期化
        public CDispatcherCtrl()
        {
            // Dispatcher
            CDispatcher dp = Dispatcher;
            // Both handlers are attached before the timer starts, so call and provisioning events
            // reach this instance from construction on. Nothing in this class detaches them.
            dp.DispatcherEventHandler += new EventHandler<CDispatcherEvent>(DispatcherEventHandler);
            dp.OnEventUpdateProvisioning += new EventHandler<CProvConfig>(OnUpdateProvisioning);

            timer100ms.OnTimer += new EventHandler(On100msIntervalTimer);
            // Starts the periodic tick that drives all countdown fields. The interval passed is
            // the same 100 ms that each tick subtracts from the counters.
            timer100ms.Start(timer100msInterval, "On100msIntervalTimer");
        }
        //---------------------------------------------------------------------------
        public CDispatcher GetDispatcher()
        {
            return Dispatcher;
        }

        //----------------------------------------------------------------------------
        // Dispatcher からのイベントを受け付ける
        // サーバ、gIPmg/nOVC への接続処理は、シーケンス図で確認すること
        // → 内容を変更するときは、シーケンス図も修正すること
        //----------------------------------------------------------------------------
        public void DispatcherEventHandler(object sender, CDispatcherEvent e)
        {
            // Each case updates the local call state first and only then repaints. SetDisplay
            // receives destSendCallInfo and RecvCallInfo as arguments, so the repaint reflects the
            // state as just changed.
            switch (e.EventType)
            {
                case CDispatcherEvent.Type.Logout:
                    // Logout clears both registration flags, disarms both disconnect timers to -1
                    // and tells subscribers to refresh. It then rebuilds all seven history caches
                    // from the dispatcher's history stores.
                    now_isregist = false;
                    first_regist = false;
                    ResetDisconnectTimer();
                    OnEventUpdateDispatcherCtrl?.Invoke(this, Event.DisconTimerExpired);
                    SetHistory(HistoryTypes.Send);
                    SetHistory(HistoryTypes.Recv);
                    SetHistory(HistoryTypes.SendMsg);
                    SetHistory(HistoryTypes.RecvMsg);
                    SetHistory(HistoryTypes.SendTel);
                    SetHistory(HistoryTypes.RecvTel);
                    SetHistory(HistoryTypes.Record);
                    break;

                // gIPmg/nOVC from server disconnected                          [Switch to Release]
                // OR Network failure occured                                   [Switch to Release]
                case CDispatcherEvent.Type.DispatcherStop:
                    // マイクキャプチャを停止
                    VoicePlayerStop();
                    // Stops playback and microphone capture. now_ismic changes only when a
                    // MicCaptureEnd event arrives, not from this call itself.
                    Dispatcher.MicCaptureStop();
                    break;

                // gIPmg/nOVC connected and authorized                          [Switch to Ready]
                case CDispatcherEvent.Type.DispatcherStart:
                    // A null page means a failure to start playback shows no alert here.
                    VoicePlayerStart(null);
                    break;

                // Regist OK                                                    [Switch to Login]
                case CDispatcherEvent.Type.RegistOK:
                    // With VOX on, capture is started only on the first successful registration
                    // and only if not already capturing. Later re-registrations leave capture
                    // alone because first_regist stays true until logout.
                    if (Dispatcher.IsVox() && !first_regist && !IsMicCapturing())
                    {
                        Dispatcher.MicCaptureStart();
                    }

                    // Setting the flags and then disarming both disconnect timers to -1 lets a
                    // later drop arm them afresh.
                    now_isregist = true;
                    first_regist = true;
                    ResetDisconnectTimer();
                    break;

                // Regist ERROR                                                 [Switch to LoginFail]
                case CDispatcherEvent.Type.RegistError:
                    now_isregist = false;
                    // Arms the 2 s grace only if it is idle (-1) and a registration has succeeded
                    // before. Once it has run down to 0 it won't re-arm until ResetDisconnectTimer
                    // sets it back to -1.
                    if ((RegistDisconnectUpdateCount == -1) && ((first_regist == true)))
                    {
                        RegistDisconnectUpdateCount = RegistDisconnectCount;
                    }
                    break;

                case CDispatcherEvent.Type.NetworkDisconnect:
                    // Same arming rule as RegistError, using the 20 s network grace. A drop before
                    // the first registration starts no timer.
                    if ((NetworkDisconnectUpdateCount == -1) && ((first_regist == true)))
                    {
                        NetworkDisconnectUpdateCount = NetworkDisconnectCount;
                    }
                    break;

                // マイクがONになった
                case CDispatcherEvent.Type.MicCaptureStart:
                    now_ismic = true;
                    break;

                // マイクがOFFになった
                case CDispatcherEvent.Type.MicCaptureEnd:
                    now_ismic = false;
                    break;

                // PTT接続: 着信中かどうかをチェックする
                case CDispatcherEvent.Type.PttPush:
                    // With standby call on and an LCD mode that shows the transmit destination,
                    // the destination in use is stored as the dispatcher default. Later reverts
                    // through ApplyDefaultDestCallInfo then return to it.
                    if (standbyCall)
                    {
                        if (destLcd == CProvConfig.LcdDestMode.all ||
                            destLcd == CProvConfig.LcdDestMode.txrx ||
                            destLcd == CProvConfig.LcdDestMode.tx)
                        {
                            Dispatcher.SetDestDefaultCallInfo(destSendCallInfo.CallType, destSendCallInfo.SrcID, destSendCallInfo.DstID, destSendCallInfo.TelNumber);
                        }
                    }
                    // Ends the manual-pick window, so from here IsManualDestSet depends on PTT
                    // state alone.
                    ClearManualDestTimer();
                    break;

                // PTT解除: 登録エラーが起こっていた場合、それをクリアする
                case CDispatcherEvent.Type.PttRelease:
                    // On PTT release, a running grace counter is forced to 0. The timer acts only
                    // on values above zero, so it stops counting and never raises
                    // DisconTimerExpired for it, and IsRegist_Disp drops the grace. Counters at -1
                    // are left untouched.
                    if (NetworkDisconnectUpdateCount >= 0)
                    {
                        NetworkDisconnectUpdateCount = 0;
                    }
                    if (RegistDisconnectUpdateCount >= 0)
                    {
                        RegistDisconnectUpdateCount = 0;
                    }
                    break;

                // 音声受信
                case CDispatcherEvent.Type.RecvVoiceResume:
                case CDispatcherEvent.Type.RecvVoiceNew:
                    // The received call is stored as it came, while the talkback target gets the
                    // reversed addressing. A Prio of true becomes 1, so the call's own priority is
                    // kept instead of the dispatcher default.
                    SetRecvCallInfo(e.GetCallInfo());
                    SetTalkbackCallInfo(e.GetCallInfo(), e.GetCallInfo().Prio ? 1 : 0);

                    // 着信発呼方法：TX着信中は、常にTX宛先を着信送信先に再設定する
                    if (IsManualDestSet() == false)
                    {
                        // The incoming call becomes the destination only outside the manual window
                        // and while PTT is not held. In that case the dispatcher's current
                        // destination is also overwritten from it.
                        SetDestSendCallInfo(e.GetCallInfo(), e.GetCallInfo().Prio ? 1 : 0);
                        // アイコン選択、声のみ、メッセージ着信受信 設定
                        destSendCallInfo.CopyTo(Dispatcher.GetDestCurrentCallInfo());
                    }
                    // The screen is repainted in the Recv state in every case, using the
                    // destination as it now stands and the event's call as the received side.
                    Dispatcher.GetDisplay().SetDisplay(CDisplay.States.Recv, destSendCallInfo, e.GetCallInfo(), Dispatcher.GetRecvMsgCallInfo());
                    break;

                // 音声受信終了
                case CDispatcherEvent.Type.RTPRelease:
                    // 終了したのが電話着信でなければ
                    if (IsTelRecv() == false)
                    {
                        // 終了したことを表示
                        ClearRecvCallInfo();
                        // Phone receptions keep RecvCallInfo and the Recv screen after RTP
                        // release; TalkbackEnd clears them later.
                        Dispatcher.GetDisplay().SetDisplay(CDisplay.States.None, destSendCallInfo, RecvCallInfo, Dispatcher.GetRecvMsgCallInfo());
                    }
                    break;

                // 音声受信
                // 電話呼受信時は常に設定
                // 通常呼受信時  あらかじめdptアイコンが設定されているときは着信時のソース情報を由来
                // 通常呼受信時  dptアイコンが選択されていないときは着信時のソース情報を由来
                case CDispatcherEvent.Type.RecvVoice:
                    // Unlike RecvVoiceNew, this case and RecvChangeSrc update only the received
                    // side and the screen. The destination and the talkback target stay as they
                    // were.
                    SetRecvCallInfo(e.GetCallInfo());
                    Dispatcher.GetDisplay().SetDisplay(CDisplay.States.Recv, destSendCallInfo, e.GetCallInfo(), Dispatcher.GetRecvMsgCallInfo());
                    break;

                // RTP中の音声が変わる
                // 電話呼受信時は何もしない
                // 受信中に通常呼着信した時（プライオリティーが高い、低い関係なく）に呼ばれる。TX着信中は情報更新しない
                case CDispatcherEvent.Type.RecvChangeSrc:
                    SetRecvCallInfo(e.GetCallInfo());
                    Dispatcher.GetDisplay().SetDisplay(CDisplay.States.Recv, destSendCallInfo, e.GetCallInfo(), Dispatcher.GetRecvMsgCallInfo());
                    break;

                // [会話中]音声送信完了
                case CDispatcherEvent.Type.SendRelease:
                    // 着信中の優先度判断（送信開始時に受信中ならば受信する）
                    if (Dispatcher.GetSessionManager().IsRecvHighPriority(Dispatcher.GetSessionManager().GetSendCallInfo(), Dispatcher.GetSessionManager().GetRecvCallInfo()))
                    {
                        // 着信 同　録音中、新着あり
                        CCallInfo recvCallInfo = Dispatcher.GetSessionManager().GetRecvCallInfo();
                        // When the session manager judges the reception in progress to outrank the
                        // send that just ended, the reception is adopted the same way RecvVoiceNew
                        // adopts one. Otherwise the finished send's info is copied unreversed into
                        // the talkback target, so a later revert points the destination at that
                        // same send target.
                        SetRecvCallInfo(recvCallInfo);
                        SetTalkbackCallInfo(recvCallInfo, recvCallInfo.Prio ? 1 : 0);

                        // 着信発呼方法：TX着信中は、常にTX宛先を着信送信先に再設定する
                        if (IsManualDestSet() == false)
                        {
                            SetDestSendCallInfo(recvCallInfo, recvCallInfo.Prio ? 1 : 0);
                            // アイコン選択、声のみ、メッセージ着信受信 設定
                            destSendCallInfo.CopyTo(Dispatcher.GetDestCurrentCallInfo());
                        }
                        Dispatcher.GetDisplay().SetDisplay(CDisplay.States.Recv, destSendCallInfo, recvCallInfo, Dispatcher.GetRecvMsgCallInfo());
                    }
                    else
                    {
                        // [会話中]，[TX 送信終了/着信中（受信側が優先度高い側）] -> 着信なし
                        // 送信終了した送信側情報を保存（送信開始時に、着信情報がなく、着信が開始したらこの情報を表示する）
                        e.GetCallInfo().CopyTo(TalkBackCallInfo);
                    }
                    break;

                // トークバック着信完了
                case CDispatcherEvent.Type.SendTalkbackEnd:
                    // Re-evaluates the destination without forcing a repaint. A talkback target
                    // that differs from the destination wins; otherwise the default is applied,
                    // which repaints because ApplyDefaultDestCallInfo always reports a change.
                    UpdateDestSendCallInfo();                     // 呼
                    break;

                // TX着信 音声終了処理
                case CDispatcherEvent.Type.RecvTalkbackEnd:
                    // 電話着信中、かつ、自分が電話を受けたのではなく、
                    if (IsTelRecv() == true && destSendCallInfo.IsSameCall(RecvCallInfo) == false)
                    {
                        // トークバック着信終了処理
                        // 表示を初期状態へ戻す
                        ClearTalkBackInfo();
                        // Only a phone reception that is not the call the destination addresses
                        // drops the talkback target and returns the screen to None. RecvCallInfo
                        // itself is kept.
                        Dispatcher.GetDisplay().SetDisplay(CDisplay.States.None, destSendCallInfo, RecvCallInfo, Dispatcher.GetRecvMsgCallInfo());
                    }
                    break;

                // 音声送信完了/トークバック着信完了処理
                case CDispatcherEvent.Type.TalkbackEnd:
                    // 電話受信の受信中表示をクリアする
                    ClearRecvCallInfo();
                    // Clearing the received and talkback info first makes
                    // UpdateDestSendCallInfo(true) fall through to the default destination, unless
                    // the manual window or PTT holds it. The true argument forces a repaint either
                    // way.
                    ClearTalkBackInfo();

                    UpdateDestSendCallInfo(true);
                    // GetCallInfo may be null for this event, hence the check. Registration is
                    // reset only after a phone call.
                    if (e.GetCallInfo() != null && (e.GetCallInfo().CallType == CCallInfo.CallTypes.Tel))                    // 電話
                    {
                        Dispatcher.RegistReset();
                    }
                    break;

                // メッセージ送信
                case CDispatcherEvent.Type.SendMessage:
                    // Same default-capture rule as PttPush. Then the 2 s message-send display
                    // starts, the manual window ends, and the screen shows MsgSend with the
                    // event's call as the destination side.
                    if (standbyCall)
                    {
                        if (destLcd == CProvConfig.LcdDestMode.all ||
                            destLcd == CProvConfig.LcdDestMode.txrx ||
                            destLcd == CProvConfig.LcdDestMode.tx)
                        {
                            Dispatcher.SetDestDefaultCallInfo(destSendCallInfo.CallType, destSendCallInfo.SrcID, destSendCallInfo.DstID, destSendCallInfo.TelNumber);
                        }
                    }
                    SendMsgDispUpdateCount = SendMsgDispCount;
                    ClearManualDestTimer();
                    Dispatcher.GetDisplay().SetDisplay(CDisplay.States.MsgSend, e.GetCallInfo(), Dispatcher.GetRecvVoiceCallInfo(), Dispatcher.GetRecvMsgCallInfo());
                    break;

                // メッセージ受信
                case CDispatcherEvent.Type.RecvMessage:
                    // Messages retarget the destination and talkback target the same way voice
                    // calls do. The screen shows MsgRecv, with RecvCallInfo as the received side
                    // and the event's call as the message side.
                    SetRecvCallInfo(e.GetCallInfo());

                    SetTalkbackCallInfo(e.GetCallInfo(), e.GetCallInfo().Prio ? 1 : 0);

                    // 着信発呼方法：TX着信中は、常にTX宛先を着信送信先に再設定する
                    if (IsManualDestSet() == false)
                    {
                        SetDestSendCallInfo(e.GetCallInfo(), e.GetCallInfo().Prio ? 1 : 0);
                        // アイコン選択、声のみ、メッセージ着信受信 設定
                        destSendCallInfo.CopyTo(Dispatcher.GetDestCurrentCallInfo());
                    }
                    Dispatcher.GetDisplay().SetDisplay(CDisplay.States.MsgRecv, destSendCallInfo, RecvCallInfo, e.GetCallInfo());
                    break;

                // Clear down (release call)
                case CDispatcherEvent.Type.ClearDown:
                    // A clear-down reaches RecvClearDown only while PTT is pushed towards a phone
                    // destination; any other clear-down is ignored here.
                    if (IsPttPush() && (destSendCallInfo.CallType == CCallInfo.CallTypes.Tel))
                    {
                        RecvClearDown();
                    }
                    break;

                // Tac: No response result
                case CDispatcherEvent.Type.TacNoResp:
                    // Each TAC and message result shows a status message for 5 s through the
                    // shared TacRespDispUpdateCount. A newer result restarts the count, and the
                    // timer then restores the normal screen.
                    Dispatcher.GetDisplay().SetDisplayMessage(CDisplay.States.Error_NoResponse);
                    TacRespDispUpdateCount = TacDispCount;

                    // ptt状態をOFFにする
                    if (destSendCallInfo.CallType == CCallInfo.CallTypes.Tel)
                    {
                        // No response or busy on a phone destination also forces PTT off. Other
                        // call types leave the PTT state as it is.
                        SetPttState(PttAction.Off);
                    }
                    break;

                // Tac: busy result
                case CDispatcherEvent.Type.TacBusy:
                    Dispatcher.GetDisplay().SetDisplayMessage(CDisplay.States.Error_Busy);
                    TacRespDispUpdateCount = TacDispCount;

                    // ptt状態をOFFにする
                    if (destSendCallInfo.CallType == CCallInfo.CallTypes.Tel)
                    {
                        SetPttState(PttAction.Off);
                    }
                    break;

                // Tac: ok result
                case CDispatcherEvent.Type.TacOk:
                    // An OK result only shows its message; PTT state is not touched.
                    Dispatcher.GetDisplay().SetDisplayMessage(CDisplay.States.Error_TacOk);
                    TacRespDispUpdateCount = TacDispCount;
                    break;

                // message: no response
                case CDispatcherEvent.Type.MsgNoResp:
                    Dispatcher.GetDisplay().SetDisplayMessage(CDisplay.States.Error_NoResponse);
                    TacRespDispUpdateCount = TacDispCount;
                    break;

                // message: busy result
                case CDispatcherEvent.Type.MsgBusy:
                    Dispatcher.GetDisplay().SetDisplayMessage(CDisplay.States.Error_DataNg);
                    TacRespDispUpdateCount = TacDispCount;
                    break;

                // message: ok result
                case CDispatcherEvent.Type.MsgOk:
                    Dispatcher.GetDisplay().SetDisplayMessage(CDisplay.States.Error_DataOk);
                    TacRespDispUpdateCount = TacDispCount;
                    break;

                case CDispatcherEvent.Type.VoxOn:
                case CDispatcherEvent.Type.VoxOff:
                {
                    // VOX level crossings become PTT key events of key type Vox, Down for VoxOn
                    // and Up for VoxOff, so they go through the same key event path as other PTT
                    // keys.
                    var Args = new PttEventArgs();
                    var keyEvent = DependencyService.Get<IPttEventService>();
                    Args.keyType = PttEventArgs.KeyType.Vox;

                    if (e.EventType == CDispatcherEvent.Type.VoxOn) {
                        DBG.MSG("Vox: PttDown\n");
                        Args.state = PttEventArgs.State.Down;
                    }
                    else {
                        DBG.MSG("Vox: PttUp\n");
                        Args.state = PttEventArgs.State.Up;
                    }
                    // BeginInvokeOnMainThread queues the key event for the main thread and returns
                    // at once, so this handler does not wait for the key processing.
                    Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() => keyEvent.InvokeKeyEvent(Args));
                }
                break;

                case CDispatcherEvent.Type.HeadphoneStatChange:
                    // The microphone volume is recomputed because TxVolumeOffset depends on wired
                    // headphones on iOS and on communication mode on Android. The display refresh
                    // is queued to the main thread.
                    VoiceRecorderVolumeChange();
                    Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() => {
                        Dispatcher.GetDisplay().Refresh();
                    });
                    break;

                case CDispatcherEvent.Type.VoIPModeChange:
                    // Handled the same way as a headphone change: microphone volume recomputed,
                    // then the display refresh queued to the main thread.
                    VoiceRecorderVolumeChange();
                    Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() => {
                        Dispatcher.GetDisplay().Refresh();
                    });
                    break;

                default:
                    break;
            }
        }

        //----------------------------------------------------------------------------
        // Dispatcher を開始する
        //----------------------------------------------------------------------------
        private bool DispatcherStart()
        {
            // The result starts as Failed and becomes Ok only after every check passes and Open
            // succeeds. An empty destination IP, a non-numeric port, or a port outside 1..65535
            // (for example "0" or "70000") is logged, and the method returns false.
            CDispatcher.DpResult result = CDispatcher.DpResult.Failed;
            // dstIp取得
            string dstIp = (string)settings.Get(CSettings.Name.dest_ip);
            if (dstIp == "")
            {
                DBG.MSG("DispatcherStart - dst IP is empty\n");
            }
            else
            {
                // srcPort取得
                string srcPortStr = (string)settings.Get(CSettings.Name.src_port);
                if (!int.TryParse(srcPortStr, out int srcPort))
                {
                    DBG.MSG("DispatcherStart - invalid srcPort\n");
                }
                else
                {
                    // srcPort範囲チェック
                    if ((srcPort < 1) || (65535 < srcPort))
                    {
                        DBG.MSG("DispatcherStart - invalid srcPort range\n");
                    }
                    else
                    {
                        // The same port number is passed as both port arguments of Open, with null
                        // as the first argument.
                        result = Dispatcher.Open(null, srcPort, dstIp, srcPort);
                        if (result != CDispatcher.DpResult.Ok)
                        {
                            DBG.MSG("DispatcherStart - Dispatcher.Open failed result={0}\n", result);
                        }
                        else
                        {
                            result = CDispatcher.DpResult.Ok;
                        }
                    }
                }
            }
            return (result == CDispatcher.DpResult.Ok);
        }

        //----------------------------------------------------------------------------
        // Dispatcher を停止する
        //----------------------------------------------------------------------------
        private bool DispatcherStop()
        {
            // Returns true only when Close reports Ok.
            CDispatcher.DpResult result = Dispatcher.Close();
            return (result == CDispatcher.DpResult.Ok);
        }

        //----------------------------------------------------------------------------
        // プロビジョニング更新
        //----------------------------------------------------------------------------
        private void OnUpdateProvisioning(object sender, CProvConfig cfg)
        {
            // Each provisioning value is parsed with a fallback: tx_inhibit defaults to off,
            // lcd_dest_mode to none and standby_call to on. Missing or unparsable values therefore
            // leave transmission allowed and default capture disabled.
            DBG.MSG("CDispatcherCtrl.OnUpdateProvisioning\n");

            // 送信抑止
            isTxInhibit = KEnum.ParseEx(cfg.GetStr(CProvConfig.Name.tx_inhibit), CProvConfig.OffOn.off)
                          == CProvConfig.OffOn.on;

            // LCD宛先モード
            destLcd = KEnum.ParseEx(cfg.GetStr(CProvConfig.Name.lcd_dest_mode),
                                    CProvConfig.LcdDestMode.none);

            // Standby(Default) Call
            standbyCall = KEnum.ParseEx(cfg.GetStr(CProvConfig.Name.standby_call), CProvConfig.OffOn.on)
                          == CProvConfig.OffOn.on;

            // call_type取得
            CCallInfo.CallTypes callType = KEnum.ParseEx((string)settings.Get(CSettings.Name.call_type, true),
                                                         CCallInfo.CallTypes.Individual);

            // src_id取得
            ushort.TryParse((string)settings.Get(CSettings.Name.src_id), out ushort srcId);

            // dst_id取得
            ushort.TryParse((string)settings.Get(CSettings.Name.dst_id), out ushort dstId);

            // 設定初期値セット
            Dispatcher.SetDestManualCallInfo(callType, srcId, dstId, (string)settings.Get(CSettings.Name.telnumber));
            // Together with the manual destination set just above, the default and the current
            // destination are seeded from the same settings. A src_id or dst_id that fails to
            // parse becomes 0, and call_type falls back to Individual.
            Dispatcher.SetDestDefaultCallInfo(callType, srcId, dstId, (string)settings.Get(CSettings.Name.telnumber));
            // Priority -1 means the dispatcher's prioCall flag is used. This overload also updates
            // the send display.
            SetDestSendCallInfo(callType           , srcId, dstId, (string)settings.Get(CSettings.Name.telnumber), -1);

            // IDリスト更新
            SetIDlist(CCallInfo.CallTypes.All);
            // The All, Group, Individual and Tel caches are each cleared and refilled from the
            // provisioned ID lists, after the destinations have been seeded.
            SetIDlist(CCallInfo.CallTypes.Group);
            SetIDlist(CCallInfo.CallTypes.Individual);
            SetIDlist(CCallInfo.CallTypes.Tel);
        }

        //---------------------------------------------------------------------------
        // CallInfo型 内容設定処理
        //  引数：
        //      destCallinfo　：　宛先Callinfo
        //      srcCallinfo　：　条件Callinfo
        //  戻り値：なし
        //---------------------------------------------------------------------------
        private void SetCallInfo(ref CCallInfo destCallinfo, CCallInfo srcCallinfo, int srcPri = -1)
        {
            // For individual and phone calls, source and destination are swapped so the result
            // addresses the other party. Received SrcID 101, DstID 202 becomes SrcID 202, DstID
            // 101. Group and All calls keep both IDs, so a reply goes to the same group.
            ushort srcID;
            ushort dstID;
            // 条件値の初期化
            srcID = srcCallinfo.SrcID;
            dstID = srcCallinfo.DstID;

            // 条件 受信時の個別、電話着信時の送信時の発着を逆転させる
            if ((srcCallinfo.CallType == CCallInfo.CallTypes.Individual) || (srcCallinfo.CallType == CCallInfo.CallTypes.Tel))
            {
                srcID = srcCallinfo.DstID;
                dstID = srcCallinfo.SrcID;
            }
            destCallinfo.CallType = srcCallinfo.CallType;
            destCallinfo.DstID = dstID;
            destCallinfo.SrcID = srcID;
            destCallinfo.TelNumber = srcCallinfo.TelNumber;
            // The talk group always comes from the dispatcher's current setting, not from the
            // source call.
            destCallinfo.TalkGroup = Dispatcher.talkgroup;

            // プライオリティーの設定
            if (srcPri < 0)
            {
                // A srcPri below 0 takes the dispatcher's prioCall; 0 gives false and any positive
                // value gives true.
                destCallinfo.Prio = Dispatcher.prioCall;
            }
            else
            {
                destCallinfo.Prio = ((srcPri == 0) ? false : true);
            }
        }

        //---------------------------------------------------------------------------
        // sendCallInfoの更新処理
        //  更新条件：トークバック発呼 false or 空の場合：手動発呼、default発呼
        //  引数：Update : 宛先が変更されたら保存しているCallInfo情報を再送信先に再設定するために更新するかのフラグ
        //  戻り値： なし
        //---------------------------------------------------------------------------
        private void UpdateDestSendCallInfo(bool Update = false)
        {
            // update starts as the caller's flag, so passing true forces a repaint even when the
            // destination is unchanged.
            bool update = Update;

            // Nothing is retargeted while PTT is held or the manual window runs. Otherwise a
            // talkback target replaces the destination only when it differs, and without a
            // talkback target the default is applied.
            if (IsManualDestSet() == false)
            {
                if (IsTalkBack())
                {
                    // 発呼状態が違う場合は変更する
                    if (TalkBackCallInfo.IsSameCall(destSendCallInfo) == false)
                    {
                        update = true;
                        TalkBackCallInfo.CopyTo(destSendCallInfo);
                    }
                }
                else
                {
                    // ApplyDefaultDestCallInfo always returns true, so this branch always leads to
                    // a repaint.
                    update = ApplyDefaultDestCallInfo();
                }
            }

            // アイコン選択、声のみ、メッセージ着信受信 設定
            if (update == true)
            {
                // The repaint uses Recv while something is still being received, and None
                // otherwise.
                if (IsRecvCallInfo())
                {
                    Dispatcher.GetDisplay().SetDisplay(CDisplay.States.Recv, destSendCallInfo, RecvCallInfo, Dispatcher.GetRecvMsgCallInfo());
                }
                else
                {
                    Dispatcher.GetDisplay().SetDisplay(CDisplay.States.None, destSendCallInfo, RecvCallInfo, Dispatcher.GetRecvMsgCallInfo());
                }
            }
        }

        //---------------------------------------------------------------------------
        // CallInfo型 送信宛先情報取得処理
        //  引数： なし
        //  戻り値：送信先情報
        //---------------------------------------------------------------------------
        public CCallInfo GetDestSendCallInfo()
        {
            return destSendCallInfo;
        }

        //---------------------------------------------------------------------------
        // CallInfo型 送信情報設定処理
        //  引数：CallInfo 情報
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void SetDestSendCallInfo(CCallInfo.CallTypes CallType, ushort srcID, ushort dstID, string telNumber, int pri = -1)
        {
            // A negative pri takes the dispatcher's prioCall; 0 gives false and any positive value
            // gives true.
            bool prio = (pri >= 0) ? (pri != 0 ? true : false) : Dispatcher.prioCall;

            destSendCallInfo.CallType = CallType;
            destSendCallInfo.DstID = dstID;
            destSendCallInfo.SrcID = srcID;
            destSendCallInfo.TelNumber = telNumber;
            destSendCallInfo.TalkGroup = Dispatcher.talkgroup;
            destSendCallInfo.Prio = prio;

            // Unlike the CCallInfo overload, this one updates the send display immediately.
            Dispatcher.GetDisplay().SetSendDisplay(destSendCallInfo);
        }

        //---------------------------------------------------------------------------
        // CallInfo型 送信情報設定処理(指定したCallInfo情報を送信先にコピーする)
        //  引数：CCallInfo情報
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void SetDestSendCallInfo(CCallInfo RecvCallInfo, int pri = -1)
        {
            // Writes into the existing destSendCallInfo through SetCallInfo, reversing individual
            // and phone addressing. No display update happens here, so callers repaint themselves.
            SetCallInfo( ref destSendCallInfo, RecvCallInfo, pri );
        }

        //---------------------------------------------------------------------------
        // CallInfo型 トークバック情報設定処理(指定したCallInfo情報を送信先にコピーする)
        //  引数：CCallInfo情報
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void SetTalkbackCallInfo(CCallInfo RecvCallInfo, int pri = -1)
        {
            // Applies the same reversal to the talkback target; no display update happens.
            SetCallInfo( ref TalkBackCallInfo, RecvCallInfo, pri );
        }

        //---------------------------------------------------------------------------
        // トークバック着信を行ったかどうか
        //  引数： なし
        //  戻り値：true 行っていた　false 行わなかった
        //---------------------------------------------------------------------------
        private bool IsTalkBack()
        {
            // Only CallType marks the talkback target as present. ClearTalkBackInfo leaves the
            // other fields, which the next set or copy overwrites.
            return (TalkBackCallInfo.CallType != CCallInfo.CallTypes.None);
        }

        //---------------------------------------------------------------------------
        // トークバック着信情報初期化処理
        //  引数： なし
        //  戻り値： なし
        //---------------------------------------------------------------------------
        private void ClearTalkBackInfo()
        {
            TalkBackCallInfo.CallType = CCallInfo.CallTypes.None;
        }

        //---------------------------------------------------------------------------
        // 初期設定具体型情報設定処理
        //  引数： なし
        //  戻り値：送信先情報が更新されたかどうか：true→更新あり false→更新なし
        //---------------------------------------------------------------------------
        private bool ApplyDefaultDestCallInfo()
        {
            // Copies the dispatcher default into a fresh object, then sets the destination through
            // the field-by-field overload. That overload also updates the send display and uses
            // the dispatcher's prioCall. The return value is always true.
            CCallInfo cinfo = new CCallInfo();

            Dispatcher.GetDestDefaultCallInfo().CopyTo(cinfo);
            SetDestSendCallInfo(cinfo.CallType, cinfo.SrcID, cinfo.DstID, cinfo.TelNumber, -1);
            return true;
        }

        //---------------------------------------------------------------------------
        // 具体型できめ打ち設定設定処理
        //  引数：なし
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void SetManualDestSendCallInfo(CCallInfo.CallTypes CallType, ushort srcID, ushort dstID, string telNumber, int pri = -1)
        {
            // A manual pick sets the destination and starts the 15 s window during which incoming
            // calls don't replace it.
            SetDestSendCallInfo(CallType, srcID, dstID, telNumber, pri);
            ResetManualDestTimer();
        }

        //---------------------------------------------------------------------------
        // 受信CallInfo型 情報取得処理
        //  引数： なし
        //  戻り値：取得した、受信情報
        //---------------------------------------------------------------------------
        public CCallInfo GetRecvCallInfo()
        {
            return RecvCallInfo;
        }

        //---------------------------------------------------------------------------
        // CallInfo型 送信情報設定処理
        //  引数：取得した、受信情報
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void SetRecvCallInfo(CCallInfo recvInfo)
        {
            // The field keeps its object, so the reference GetRecvCallInfo returned is the one
            // being updated.
            recvInfo.CopyTo(RecvCallInfo);
        }

        //---------------------------------------------------------------------------
        // CallInfo型 送信情報初期化処理
        //  引数： なし
        //  戻り値： なし
        //---------------------------------------------------------------------------
        private void ClearRecvCallInfo()
        {
            // Marks that nothing is being received by setting CallType to None; the other fields
            // keep their last values.
            RecvCallInfo.CallType = CCallInfo.CallTypes.None;
        }

        //---------------------------------------------------------------------------
        // CallInfo型 送信情報 有無確認処理
        //  引数：なし
        //  戻り値：true 情報あり　false 情報なし
        //---------------------------------------------------------------------------
        private bool IsRecvCallInfo()
        {
            return (RecvCallInfo.CallType != CCallInfo.CallTypes.None);
        }

        //---------------------------------------------------------------------------
        // メッセージ送信処理
        //  引数：なし
        //  戻り値： なし
        //---------------------------------------------------------------------------
        public void MessageSend(string message)
        {
            // The message goes to the current destination only when transmission isn't inhibited
            // and the dispatcher is connected and authorized. Otherwise the call returns without
            // any indication.
            if ((!IsTxInihibit()) && (Dispatcher.IsConnectedAndAuthorized()))
            {
                Dispatcher.MessageSend(message, GetDestSendCallInfo());
            }
        }

        //---------------------------------------------------------------------------
        // メッセージクリア処理
        //  引数：なし
        //  戻り値： なし
        //---------------------------------------------------------------------------
        public void ClearSendMessage()
        {
            Dispatcher.GetDisplay().ClearSendMessage();
        }

        //---------------------------------------------------------------------------
        // ＰＴＴ有効判定(ディスプレイに表示するか)
        //     false : 送信できない場合
        //     true  : 送信できる場合
        // 参照 UIDpUpdateTask::UIDpStatusChk()
        //---------------------------------------------------------------------------
        public int TxEnableCheck()
        {
            // Returns 1 when transmission is allowed. It returns 0 when provisioning inhibits
            // transmission, when provisioning failed to apply, or when no destination type is
            // selected.
            int tx_ena;
            // 無線抑止
            if (isTxInhibit || Dispatcher.IsProvisioningApplyFailed)
            {
                tx_ena = 0;
            }
            // Tel/Ind/Grp/Allの発信先未選択
            else if (destSendCallInfo.CallType == CCallInfo.CallTypes.None)
            {
                tx_ena = 0;
            }
            else
            {
                tx_ena = 1;
            }

            return tx_ena;
        }

        //---------------------------------------------------------------------------
        // 登録状況取得処理（登録中である）
        //      参照 UIDpUpdateTask::InitLcd_DpStatus()
        //---------------------------------------------------------------------------
        public bool IsRegist()
        {
            return now_isregist;
        }

        //---------------------------------------------------------------------------
        // ＬＣＤ表示用登録状況取得処理（登録していて、ネットワーク断を表示中を含む）
        //      参照 UIDpUpdateTask::InitLcd_DpStatus()
        //---------------------------------------------------------------------------
        public bool IsRegist_Disp()
        {
            // Stays true after registration is lost while a grace counter is still above zero, so
            // the screen keeps showing registered during the 20 s or 2 s grace.
            return ((now_isregist == true) ||
                    (NetworkDisconnectUpdateCount > 0) ||
                    (RegistDisconnectUpdateCount > 0));
        }

        // マイクキャプチャ中か判定
        public bool IsMicCapturing()
        {
            return now_ismic;
        }

        // 送信抑止中か判定
        public bool IsTxInihibit()
        {
            return isTxInhibit;
        }

        // Disp画面のPttボタン状態を保持
        public void SetDispPttButtonPressed(bool val)
        {
            pttButtonPressed = val;
        }
        public bool IsDispPttButtonPressed()
        {
            return pttButtonPressed;
        }

        // Pttボタン（物理キー）状態を保持
        public void SetPttKeyPressed(bool val)
        {
            pttKeyPressed = val;
        }
        public bool IsPttKeyPressed()
        {
            return pttKeyPressed;
        }

        // Disp画面のMsgボタン状態を保持
        public void SetDispMsgButtonPressed(bool val)
        {
            now_msg_press = val;
        }
        public bool IsDispMsgButtonPressed()
        {
            return now_msg_press;
        }

        // 個別電話着信中
        public bool IsTelCalling()
        {
            // True whenever the destination is a phone number, whether or not a call is active.
            bool ret = false;

            // 送信先が個別:SV-TEL
            if (destSendCallInfo.CallType == CCallInfo.CallTypes.Tel)
            {
                ret = true;
            }

            return ret;
        }

        // 電話着信受信中
        public bool IsTelRecv()
        {
            // True while the received side is a phone call. RTPRelease uses this to keep phone
            // receptions on screen.
            bool ret = false;

            // 送信先が個別:SV-TELかつ着信情報あり
            if (RecvCallInfo.CallType == CCallInfo.CallTypes.Tel)
            {
                ret = true;
            }

            return ret;
        }

        // Clear down(物理ボタンとは別の切断)
        public void ClearDown()
        {
            // Sends a clear-down through the dispatcher and marks the physical key as released, so
            // a later RecvClearDown doesn't treat the key as held.
            Dispatcher.ClrDown();
            SetPttKeyPressed(false);
        }

        // PTT ON/OFF 設定
        //   参照資料 回路設計ガイド.docx
        //     企画に聞いた。ここでしか呼び出さない。
        public DispCtrlError SetPttState(PttAction pttAction)
        {
            // The PTT state is read once from the dispatcher before the switch, so Toggle decides
            // on that snapshot. Only a refused SendVoiceStart produces an error; a start blocked
            // by inhibit or by no connection returns NONE.
            DispCtrlError result = DispCtrlError.DISPCTRL_ERROR_NONE;

            // 現在の PTT ON/OFF を取得
            bool pttCurrentState = Dispatcher.IsPttPush();

            // On, and Toggle towards on, run the same checks in order: not already pushed, not
            // inhibited, then connected and authorized. The display is refreshed after any start
            // attempt, whether it succeeded or not.
            switch (pttAction)
            {
                // OFF 指定の場合
                case PttAction.Off:
                    // PTT ON 中だったら PTT OFF にする
                    if (pttCurrentState == true)
                    {
                        Dispatcher.SendVoiceEnd();
                    }
                    break;

                // ON 指定の場合
                case PttAction.On:

                    // PTT ON じゃなくて
                    if (pttCurrentState == false)
                    {
                        // 送信抑止中でなくて
                        if (IsTxInihibit()==false)
                        {
                            // ログイン ＆ 認証完了していたら
                            if (Dispatcher.IsConnectedAndAuthorized())
                            {
                                // PTT ON にする
                                if (!Dispatcher.SendVoiceStart(GetDestSendCallInfo()))
                                {
                                    // マイク未接続などの理由で PTT OFF のままだった
                                    result = DispCtrlError.DISPCTRL_ERROR_MIC;
                                }
                                // 送信状態を更新する
                                Dispatcher.GetDisplay().Refresh();
                            }
                        }
                    }
                    break;

                // トグル指定の場合
                case PttAction.Toggle:
                    // PTT ON 中だったら PTT OFF にする
                    if (pttCurrentState == true)
                    {
                        Dispatcher.SendVoiceEnd();
                    }
                    // PTT ON じゃなくて
                    else
                    {
                        // 送信抑止中でなくて
                        if (IsTxInihibit() == false)
                        {
                            // ログイン ＆ 認証完了していたら
                            if (Dispatcher.IsConnectedAndAuthorized())
                            {
                                // PTT ON にする
                                if (!Dispatcher.SendVoiceStart(GetDestSendCallInfo()))
                                {
                                    // マイク未接続などの理由で PTT OFF のままだった
                                    result = DispCtrlError.DISPCTRL_ERROR_MIC;
                                }
                                // 送信状態を更新する
                                Dispatcher.GetDisplay().Refresh();
                            }
                        }
                    }
                    break;
            }

            return result;
        }

        //---------------------------------------------------------------------------
        // 100ms割り込みタイマ
        //  引数：sender, args
        //  戻り値：なし
        //---------------------------------------------------------------------------
        private void On100msIntervalTimer(object sender, EventArgs args)
        {
            // The countdowns are independent. Each acts only while above zero and does its work
            // once, on the tick that takes it to zero or below.
            timer100msCounter += 1;

            if (TacRespDispUpdateCount > 0)
            {
                TacRespDispUpdateCount = TacRespDispUpdateCount - timer100msInterval;
                if (TacRespDispUpdateCount <= 0)
                {
                    // When a status message expires, the screen returns to Recv or None. MsgRecv
                    // is then drawn over it if a received message is still flagged, since the last
                    // SetDisplay wins.
                    if (IsRecvCallInfo())
                    {
                        Dispatcher.GetDisplay().SetDisplay(CDisplay.States.Recv, destSendCallInfo, RecvCallInfo, Dispatcher.GetRecvMsgCallInfo());
                    }
                    else
                    {
                        Dispatcher.GetDisplay().SetDisplay(CDisplay.States.None, destSendCallInfo, RecvCallInfo, Dispatcher.GetRecvMsgCallInfo());
                    }

                    // 受信メッセージが残っていたら表示を更新
                    if (IsRecvMsg() == true)
                    {
                        Dispatcher.GetDisplay().SetDisplay(CDisplay.States.MsgRecv, destSendCallInfo, RecvCallInfo, Dispatcher.GetRecvMsgCallInfo());
                    }
                }
            }

            if (ManualDestSet > 0)
            {
                // When the manual window expires, UpdateDestSendCallInfo reverts the destination
                // without forcing a repaint.
                ManualDestSet = ManualDestSet - timer100msInterval;
                if (ManualDestSet <= 0)
                {
                    UpdateDestSendCallInfo();
                }
            }

            if (SendMsgDispUpdateCount > 0)
            {
                SendMsgDispUpdateCount = SendMsgDispUpdateCount - timer100msInterval;
                if (SendMsgDispUpdateCount <= 0)
                {
                    // When the message-send display expires, the sending flag is cleared before
                    // the screen is restored, in the same order as a status-message expiry.
                    SetSendMsg(false);

                    if (IsRecvCallInfo())
                    {
                        Dispatcher.GetDisplay().SetDisplay(CDisplay.States.Recv, destSendCallInfo, RecvCallInfo, Dispatcher.GetRecvMsgCallInfo());
                    }
                    else
                    {
                        Dispatcher.GetDisplay().SetDisplay(CDisplay.States.None, destSendCallInfo, RecvCallInfo, Dispatcher.GetRecvMsgCallInfo());
                    }

                    // 受信メッセージが残っていたら表示を更新
                    if (IsRecvMsg() == true)
                    {
                        Dispatcher.GetDisplay().SetDisplay(CDisplay.States.MsgRecv, destSendCallInfo, RecvCallInfo, Dispatcher.GetRecvMsgCallInfo());
                    }
                }
            }

            if (NetworkDisconnectUpdateCount > 0)
            {
                NetworkDisconnectUpdateCount = NetworkDisconnectUpdateCount - timer100msInterval;
                if (NetworkDisconnectUpdateCount <= 0)
                {
                    // Clamped to 0 so IsRegist_Disp stops counting it and no later tick acts on
                    // it; subscribers get DisconTimerExpired once. For example, 20000 reaches 0 on
                    // the 200th tick.
                    NetworkDisconnectUpdateCount = 0;
                    OnEventUpdateDispatcherCtrl?.Invoke(this, Event.DisconTimerExpired);
                }
            }
            if (RegistDisconnectUpdateCount > 0)
            {
                RegistDisconnectUpdateCount = RegistDisconnectUpdateCount - timer100msInterval;
                if (RegistDisconnectUpdateCount <= 0)
                {
                    // Same handling for the registration grace: 2000 reaches 0 on the 20th tick.
                    RegistDisconnectUpdateCount = 0;
                    OnEventUpdateDispatcherCtrl?.Invoke(this, Event.DisconTimerExpired);
                }
            }
        }

        //---------------------------------------------------------------------------
        // 送信先具体型取得処理
        //  引数：
        //  戻り値：true: 送信先きめ打ち表示中、false: 送信先通知中または待機中
        //---------------------------------------------------------------------------
        private bool IsManualDestSet()
        {
            // True while PTT is pushed or the manual window is above zero. A window at -1, or one
            // that has already run out, counts as not manual.
            bool ret = false;

            if (IsPttPush())
            {
                ret = true;
            }

            if (ManualDestSet > 0)
            {
                ret = true;
            }

            return ret;
        }

        //---------------------------------------------------------------------------
        // 具体型きめ打ち表示用タイマリセット処理
        //---------------------------------------------------------------------------
        public void ResetManualDestTimer()
        {
            // Restarts the window at the full 15000 ms, even if one is already running.
            ManualDestSet = ManualDestCount;
        }

        //---------------------------------------------------------------------------
        // 具体型きめ打ち表示用タイマクリア処理
        //---------------------------------------------------------------------------
        public void ClearManualDestTimer()
        {
            // -1 marks the window idle, so the timer ignores it and IsManualDestSet falls back on
            // PTT state.
            ManualDestSet = -1;
        }

        //---------------------------------------------------------------------------
        // 送信先情報更新処理
        //  引数：
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void ResetDestSendCallInfo()
        {
            // マイクがオンの時は、何もしない
            if (IsMicCapturing() == true)
            {
                // The destination is left alone while the microphone is capturing.
                return;
            }

            // A talkback target wins over the default. When it already equals the destination, the
            // method returns without touching the send display.
            if (IsTalkBack())
            {
                // 同じ場合はチェックしない
                if (TalkBackCallInfo.IsSameCall(destSendCallInfo) == true)
                {
                    return;
                }
                TalkBackCallInfo.CopyTo(destSendCallInfo);
            }
            else
            {
                ApplyDefaultDestCallInfo();
            }
            // Only the send display is updated, not the full screen state.
            Dispatcher.GetDisplay().SetSendDisplay(destSendCallInfo);
        }

        //---------------------------------------------------------------------------
        // 張表示履歴設定処理
        // データベースの情報を、表示データ（送信履歴）に設定する
        //---------------------------------------------------------------------------
        // 履歴選択時の内容確保
        public void SaveHistoryEntry(HistoryItem entry)
        {
            historyEntry = entry;
        }
        // 履歴情報設定
        private void HistorySet(HistoryTypes historyType, CHistoryEntry entry, List<HistoryItem> HistoryListData)
        {
            string iconname = null;
            string destid = " ";
            ushort displayId;
            // Received, received-message and recorded entries are labelled by their source ID;
            // send entries are labelled by their destination ID.
            if ((historyType == HistoryTypes.Recv) || (historyType == HistoryTypes.RecvMsg) || (historyType == HistoryTypes.Record))
            {
                displayId = entry.SrcID;
            }
            else
            {
                displayId = entry.DstID;
            }

            // callTypeName is the settings text for the call type and serves as the base label for
            // All entries.
            string callTypeName = CSettings.Cmd2String(CSettings.Name.call_type, entry.CallType);
            string callname;
            CProvIdListItemList provIdList;
            switch (entry.CallType)
            {
                case CCallInfo.CallTypes.All:
                    iconname = "group.png";
                    destid = callTypeName;

                    // For received entries on All, the caller is appended in brackets. It is the
                    // name from the individual list when found and non-empty, otherwise the ID
                    // padded to five digits (SrcID 42 gives "[00042]"). A non-empty phone number
                    // is appended the same way from the phone list, so both suffixes can appear.
                    if ((historyType == HistoryTypes.Recv) || (historyType == HistoryTypes.RecvMsg) || (historyType == HistoryTypes.Record))
                    {
                        if (entry.SrcID > 0)
                        {
                            Dispatcher.GetProvIdList().GetIdList(CCallInfo.CallTypes.Individual, true, out CProvIdListItemList provIdRecvList);
                            if ((provIdRecvList != null) &&
                                (provIdRecvList.Get(entry.SrcID.ToString(), CProvIdListItem.Item.Name, out callname) == true) &&
                                (callname != ""))
                            {
                                destid = String.Format("{0} [{1}]", destid, callname);
                            }
                            else
                            {
                                destid = String.Format("{0} [{1:D5}]", destid, entry.SrcID);
                            }
                        }
                        if ((entry.TelNumber != null) && (entry.TelNumber != String.Empty))
                        {
                            Dispatcher.GetProvIdList().GetIdList(CCallInfo.CallTypes.Tel, false, out CProvIdListItemList provIdRecvList);
                            if ((provIdRecvList != null) &&
                                (provIdRecvList.Get(entry.TelNumber, CProvIdListItem.Item.Name, out callname) == true) &&
                                (callname != ""))
                            {
                                destid = String.Format("{0} [{1}]", destid, callname);
                            }
                            else
                            {
                                destid = String.Format("{0} [{1}]", destid, entry.TelNumber);
                            }
                        }
                    }
                    break;

                case CCallInfo.CallTypes.Group:
                    // Group entries always use the destination ID, shown as five digits. If the ID
                    // appears in the group list fetched with true, the talkgroup icon is used and
                    // that list supplies the name; otherwise the list fetched with false does.
                    displayId = entry.DstID;
                    iconname = "group.png";
                    destid = String.Format("{0:D5}", displayId);
                    Dispatcher.GetProvIdList().GetIdList(CCallInfo.CallTypes.Group, true, out provIdList);
                    if (provIdList.Get(displayId.ToString(), CProvIdListItem.Item.ID, out string data) == true)
                    {
                        iconname = "talkgroup.png";
                    }                    
                    else
                    {
                        Dispatcher.GetProvIdList().GetIdList(CCallInfo.CallTypes.Group, false, out provIdList);
                    }
                    if ((provIdList.Get(displayId.ToString(), CProvIdListItem.Item.Name, out callname)) && (callname != null) && (callname != ""))
                    {
                        destid = String.Format("{0}", callname);
                    }

                    // Received group entries get the same caller and phone suffixes as All
                    // entries, appended after the group label.
                    if ((historyType == HistoryTypes.Recv) || (historyType == HistoryTypes.RecvMsg) || (historyType == HistoryTypes.Record))
                    {
                        if (entry.SrcID > 0)
                        {
                            Dispatcher.GetProvIdList().GetIdList(CCallInfo.CallTypes.Individual, true, out CProvIdListItemList provIdRecvList);
                            if ((provIdRecvList != null) && (provIdRecvList.Get(entry.SrcID.ToString(), CProvIdListItem.Item.Name, out callname) == true) && (callname != ""))
                            {
                                destid = String.Format("{0} [{1}]", destid, callname);
                            }
                            else
                            {
                                destid = String.Format("{0} [{1:D5}]", destid, entry.SrcID);
                            }
                        }
                        if ((entry.TelNumber != null) && (entry.TelNumber != String.Empty))
                        {
                            Dispatcher.GetProvIdList().GetIdList(CCallInfo.CallTypes.Tel, false, out CProvIdListItemList provIdRecvList);
                            if ((provIdRecvList != null) &&
                                (provIdRecvList.Get(entry.TelNumber, CProvIdListItem.Item.Name, out callname) == true) &&
                                (callname != ""))
                            {
                                destid = String.Format("{0} [{1}]", destid, callname);
                            }
                            else
                            {
                                destid = String.Format("{0} [{1}]", destid, entry.TelNumber);
                            }
                        }
                    }
                    break;

                case CCallInfo.CallTypes.Individual:
                    iconname = "individual.png";
                    // Individual entries show the five-digit ID, replaced by the provisioned name
                    // when one exists and is non-empty.
                    destid = String.Format("{0:D5}", displayId);
                    Dispatcher.GetProvIdList().GetIdList(CCallInfo.CallTypes.Individual, true, out provIdList);
                    if ((provIdList.Get(displayId.ToString(), CProvIdListItem.Item.Name, out callname)) && (callname != null) && (callname != ""))
                    {
                        destid = String.Format("{0}", callname);
                    }
                    break;

                case CCallInfo.CallTypes.Tel:
                    iconname = "telephone.png";
                    // Phone entries show the number, replaced by the provisioned name when one
                    // exists and is non-empty.
                    destid = String.Format("{0}", entry.TelNumber);
                    Dispatcher.GetProvIdList().GetIdList(CCallInfo.CallTypes.Tel, true, out provIdList);
                    if ((provIdList.Get(entry.TelNumber, CProvIdListItem.Item.Name, out callname)) && (callname != null) && (callname != ""))
                    {
                        destid = String.Format("{0}", callname);
                    }
                    break;
            }

            string targettext;
            // Only the message kinds carry text; every other kind uses a single space.
            if ((historyType == HistoryTypes.SendMsg) || (historyType == HistoryTypes.RecvMsg))
            {
                targettext = entry.Message;
            }
            else
            {
                targettext = " ";
            }
            // The new item keeps the source entry. AddHistory later compares it with the store to
            // find where the cache ends.
            HistoryListData.Add(new HistoryItem(entry.Datetime, cdate.GetDateString(entry.Datetime), destid, targettext, iconname, entry, historyType));
        }

        // 履歴データ登録
        public List<HistoryItem> SetHistory(HistoryTypes historytype)
        {
            CHistory his = null;
            List<HistoryItem> hlist = new List<HistoryItem>();

            // Picks the dispatcher history store and the matching cached list by kind.
            if (historytype == HistoryTypes.Send) {
                his = Dispatcher.GetsendHistory();
                hlist = SendHistoryListData;
            }
            if (historytype == HistoryTypes.Recv) {
                his = Dispatcher.GetrecvHistory();
                hlist = RecvHistoryListData;
            }
            if (historytype == HistoryTypes.SendMsg) {
                his = Dispatcher.GetsendMsgHistory();
                hlist = SendMsgHistoryListData;
            }
            if (historytype == HistoryTypes.RecvMsg) {
                his = Dispatcher.GetrecvMsgHistory();
                hlist = RecvMsgHistoryListData;
            }
            if (historytype == HistoryTypes.SendTel) {
                his = Dispatcher.GetsendTelHistory();
                hlist = SendTelHistoryListData;
            }
            if (historytype == HistoryTypes.RecvTel) {
                his = Dispatcher.GetrecvTelHistory();
                hlist = RecvTelHistoryListData;
            }
            if (historytype == HistoryTypes.Record) {
                his = Dispatcher.GetrecordingHistory();
                hlist = RecordHistoryListData;
            }

            // リスト表示データ削除
            hlist.Clear();

            // The cache is cleared and refilled from every stored entry in order, so after this
            // call it matches the store. The cached list itself is returned, not a new one.
            foreach (CHistoryEntry entry in his.EntryList)
            {
                HistorySet(historytype, entry, hlist);
            }
            return hlist;
        }

        //新規履歴追加登録
        public List<HistoryItem> AddHistory(HistoryTypes historytype)
        {
            CHistory his = null;
            CVoiceRecorder recorder = Dispatcher.GetVoiceRecorder();
            List<HistoryItem> hlist = new List<HistoryItem>();
            // Also records the kind as the one currently shown.
            PageHistorytype = historytype;

            if (historytype == HistoryTypes.Send)
            {
                his = Dispatcher.GetsendHistory();
                hlist = SendHistoryListData;
            }
            if (historytype == HistoryTypes.Recv)
            {
                his = Dispatcher.GetrecvHistory();
                hlist = RecvHistoryListData;
            }
            if (historytype == HistoryTypes.SendMsg)
            {
                his = Dispatcher.GetsendMsgHistory();
                hlist = SendMsgHistoryListData;
            }
            if (historytype == HistoryTypes.RecvMsg)
            {
                his = Dispatcher.GetrecvMsgHistory();
                hlist = RecvMsgHistoryListData;
            }
            if (historytype == HistoryTypes.SendTel)
            {
                his = Dispatcher.GetsendTelHistory();
                hlist = SendTelHistoryListData;
            }
            if (historytype == HistoryTypes.RecvTel)
            {
                his = Dispatcher.GetrecvTelHistory();
                hlist = RecvTelHistoryListData;
            }
            if (historytype == HistoryTypes.Record)
            {
                his = Dispatcher.GetrecordingHistory();
                hlist = RecordHistoryListData;
            }

            // An empty cache is first filled completely, after which the comparison below finds
            // nothing new unless the store's last entry differs from the cache's.
            if (hlist.Count == 0)
            {
                SetHistory(historytype);
            }
            // New entries exist when the store's last entry differs from the entry held by the
            // cache's last item. Appending starts right after that entry's position in the store:
            // with store [A,B,C,D] and a cache ending at B, IndexOf gives 1, so C and D are
            // appended. If the entry is not found, IndexOf is -1 and appending starts at 0.
            if ((his.EntryList.Count != 0) && (hlist.Count != 0) && (his.EntryList[his.EntryList.Count - 1] != hlist[hlist.Count - 1].HistoryEntry))
            {
                int index;
                for (index = his.EntryList.IndexOf(hlist[hlist.Count - 1].HistoryEntry) + 1; index < his.EntryList.Count; index++)
                {
                    CHistoryEntry entry = his.EntryList[index];
                    HistorySet(historytype, entry, hlist);

                    // After each append, the oldest item is dropped once the cache exceeds its
                    // limit: the recorder's maxRecordCount for recordings, the store's maxCount
                    // otherwise. With a limit of 3 and cache [B,C,D], appending E gives four items
                    // and B is removed.
                    if (historytype == HistoryTypes.Record)
                    {
                        if (hlist.Count > recorder.maxRecordCount)
                            hlist.RemoveAt(0);
                    }
                    else
                    {
                        if (hlist.Count > his.maxCount)
                            hlist.RemoveAt(0);
                    }
                }
            }

            return hlist;
        }

        //---------------------------------------------------------------------------
        // 切断監視処理確認　機能：切断監視中かどうか
        //  引数： なし
        //  戻り値： true ： 監視中, false ： 停止
        //---------------------------------------------------------------------------
        public bool IsDisconnectTimer()
        {
            bool ret = false;
            // True when either counter is 0 or more, which includes a counter that has expired or
            // been stopped at 0. Only both counters at -1 counts as not monitoring.
            if ((NetworkDisconnectUpdateCount >= 0) || (RegistDisconnectUpdateCount >= 0))
            {
                ret = true;
            }
            return ret;
        }

        //---------------------------------------------------------------------------
        // 切断監視停止処理
        //  引数： なし
        //  戻り値： なし
        //---------------------------------------------------------------------------
        public void StopDisconnectTimer()
        {
            // Setting both to 0 ends the countdowns without an expiry event, but IsDisconnectTimer
            // still reports true until ResetDisconnectTimer.
            NetworkDisconnectUpdateCount = 0;
            RegistDisconnectUpdateCount = 0;
        }

        //---------------------------------------------------------------------------
        // 切断監視リセット処理
        //  引数： なし
        //  戻り値： なし
        //---------------------------------------------------------------------------
        public void ResetDisconnectTimer()
        {
            // -1 disarms both counters and lets the next RegistError or NetworkDisconnect arm them
            // again.
            NetworkDisconnectUpdateCount = -1;
            RegistDisconnectUpdateCount = -1;
        }

        //---------------------------------------------------------------------------
        // メッセージ機能有効判定
        //  引数： なし
        //  戻り値： メッセージ機能のプロビジョニング設定値 true:有効 false:無効
        //---------------------------------------------------------------------------
        public bool IsMsgEnable()
        {
            return Dispatcher.GetProvMsgList().IsMsgEnable();
        }
        #region DispatcherInit
        //---------------------------------------------------------------------------
        // ディスパッチャー初期設定処理
        //  引数： なし
        //  戻り値： 処理結果 true：成功、false：失敗
        //---------------------------------------------------------------------------
        public async Task<bool> DispatcherInit()
        {
            // エコーキャンセラオン
            Dispatcher.EchoCancelerEnable(true);

            // トークグループ番号
            DispatcherTalkgroupChange();

            // Every stored setting is pushed to the dispatcher before Initialize is awaited. The
            // tone setters get preview false, so no tone is previewed during startup.
            VoicePlayerVolumeChange();

            // マイクボリューム
            VoiceRecorderVolumeChange();

            // 録音
            DispatcherRecordingChange();

            // 着信ビブレーションパターン
            CallInitVibPatternChanged();

            // メッセージビブレーションパターン
            MessageVibPatternChanged();

            // 着信ビープ音量
            CallInitBeepVolumeChanged();

            // 着信ビープタイプ（プレビューなし）
            CallInitBeepTypeChanged(false);

            // メッセージビープ音量
            MessageBeepVolume();

            // メッセージビープタイプ（プレビューなし）
            MessageBeepType(false);

            // サイレントモード
            SilentModeChanged();

            // その他ビープ音量
            OtherBeepVolume();

            // その他ビープタイプ（プレビューなし）
            OtherBeepType(false);

            // VOX
            DispatcherVoxSwChange();

            // PTT ON ボリューム
            DispatcherPttOnVolume();

            // PTT ON 着信音パターン　（プレビューなし）
            DispatcherPttOnToneType(false);

            // PTT OFF ボリューム
            DispatcherPttOffVolume();

            // PTT OFF 着信音パターン　（プレビューなし）
            DispatcherPttOffToneType(false);

            // The output delay is applied on Android only.
            UpdateOutputDelay();

            // Speakerphone
            EnableSpeakerphone();

            // ディスパッチャーの初期化
            bool ret = await Dispatcher.Initialize();

            // 履歴
            SetHistory(HistoryTypes.Send);
            // The history caches are built after Initialize completes, whatever its result, and
            // that result is returned unchanged.
            SetHistory(HistoryTypes.Recv);
            SetHistory(HistoryTypes.SendMsg);
            SetHistory(HistoryTypes.RecvMsg);
            SetHistory(HistoryTypes.SendTel);
            SetHistory(HistoryTypes.RecvTel);
            SetHistory(HistoryTypes.Record);

            return ret;
        }
        #endregion

        #region Setting
        public void DispatcherTalkgroupChange()
        {
            ushort talkgroup;
            // A talkgroup that fails to parse is sent as 0.
            ushort.TryParse((string)settings.Get(CSettings.Name.talkgroup), out talkgroup);
            Dispatcher.SetTalkgroup(talkgroup);
        }

        //---------------------------------------------------------------------------
        // スピーカーフォン設定処理
        // ハンズフリー切り替え処理
        //  引数：なし
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void EnableSpeakerphone()
        {
            // The hands-free switch is cast straight from the stored object, so that setting must
            // hold a bool. Output mode is fixed to voip except on Android, where output_mode is
            // parsed with auto as the fallback.
            bool handsFreeSw = (bool)settings.Get(CSettings.Name.hands_free_sw);
            CSettings.OutputMode outputMode = CSettings.OutputMode.voip;
            if (Device.RuntimePlatform == "Android") {
                outputMode = KEnum.ParseEx<CSettings.OutputMode>((string)settings.Get(CSettings.Name.output_mode, true), CSettings.OutputMode.auto);
            }
            Dispatcher.EnableSpeakerphone(handsFreeSw, outputMode);
            // The microphone volume is recalculated afterwards because TxVolumeOffset depends on
            // the Android communication mode.
            VoiceRecorderVolumeChange();
        }

        public void UpdateOutputDelay()
        {
            if (Device.RuntimePlatform == "Android") {
                // A value that fails to parse is sent as a delay of 0.
                int.TryParse((string)settings.Get(CSettings.Name.output_delay), out int output_delay);
                Dispatcher.SetOutputDelay(output_delay);
            }
        }

        //---------------------------------------------------------------------------
        // 音声出力停止
        //  引数：なし
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void VoicePlayerStop()
        {
            Dispatcher.VoicePlayerStop();
        }

        //---------------------------------------------------------------------------
        // 音声出力開始
        //  引数：なし
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public bool VoicePlayerStart(Page page)
        {
            bool ret = false;
            bool handsFreeSw = (bool)settings.Get(CSettings.Name.hands_free_sw);
            bool bluetoothSw = (bool)settings.Get(CSettings.Name.bluetooth_headset_sw);
            // The alert is shown only when a page is given; with null, the failure is reported
            // only by the false return.
            if (!Dispatcher.VoicePlayerStart(handsFreeSw, bluetoothSw)){
                page?.DisplayAlert(
                    Resources.IDS_STRING_SPEAKER_NOT_AVAILABLE_TITLE,
                    Resources.IDS_STRING_MICROPHONE_NOT_AVAILABLE,
                    Resources.IDS_STRING_MICROPHONE_NOT_AVAILABLE_BUTTON);
            }
            else{
                ret = true;
            }
            return ret;
        }

        private double RxVolumeOffset(double value)
        {
            // On Android the value is multiplied by 1.5 unless hands-free is on; on iOS it is
            // always multiplied by 1.5; other platforms leave it unchanged. For example, 0.2
            // becomes 0.3 on iOS.
            bool handsFreeSw = (bool)settings.Get(CSettings.Name.hands_free_sw);
            if (Device.RuntimePlatform == "Android")
            {
                if (handsFreeSw) {
                    return value;
                }
                else {
                    return value * 1.5;
                }
            }
            else if (Device.RuntimePlatform == "iOS")
            {
                return value * 1.5;
            }
            return value;
        }

        private double TxVolumeOffset(double value)
        {
            // On Android the value is multiplied by 1.3 in communication mode and by 0.3
            // otherwise. On iOS it is multiplied by 0.2 with wired headphones and by 0.7
            // otherwise. Other platforms leave it unchanged.
            if(Device.RuntimePlatform == "Android")
            {
                if(Dispatcher.IsInCommunication()){
                    return value * 1.3;
                }
                else {
                    return value * 0.3;
                }
            }
            else if(Device.RuntimePlatform == "iOS")
            {
                if (Dispatcher.isWiredHeadPhone){
                    return value * 0.2;
                }
                else{
                    return value * 0.7;
                }
            }
            return value;
        }


        private double GetACurveVolume(double value, double valueMax)
        {
            // Normalizes the value to 0..1, maps it through (10^x − 1)/9, which keeps 0 at 0 and 1
            // at 1 but pulls the middle down, then rescales. Example: 0.625 of max 1.25 gives x =
            // 0.5, 10^0.5 ≈ 3.162, (3.162 − 1)/9 ≈ 0.240, times 1.25 ≈ 0.300.
            double x_value = value / valueMax;
            x_value = (Math.Pow(10, x_value) - 1) / 9;  //A-Curve

            x_value = x_value * valueMax;
            return x_value;
        }

        //---------------------------------------------------------------------------
        // 受話ボリューム変更
        //  引数：なし
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void VoicePlayerVolumeChange()
        {
            // Receive volume uses a curve maximum of 1.25, then the receive platform offset.
            double volume = GetACurveVolume((double)settings.Get(CSettings.Name.voice), 1.25);
            double volumeOff = RxVolumeOffset(volume);
            Dispatcher.VoicePlayerVolumeChange(volumeOff);
        }

        //---------------------------------------------------------------------------
        // マイクボリューム変更
        //  引数：なし
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void VoiceRecorderVolumeChange()
        {
            // Microphone volume uses a curve maximum of 2.0, then the transmit platform offset.
            double volume = GetACurveVolume((double)settings.Get(CSettings.Name.microphone), 2.0);
            double volumeOff = TxVolumeOffset(volume);
            Dispatcher.MicCaptureVolumeChange(volumeOff);
        }

        //---------------------------------------------------------------------------
        // 録音設定切り替え
        //  引数：なし
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void DispatcherRecordingChange()
        {
            // recording_sw must be stored as a bool; it switches dispatcher recording on or off.
            bool recordingSwitch = (bool)settings.Get(CSettings.Name.recording_sw);
            Dispatcher.RecorderEnable(recordingSwitch);
        }

        //---------------------------------------------------------------------------
        // 着信ビブレーションパターン変更
        //  引数：なし
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void CallInitVibPatternChanged()
        {
            // A missing or unparsable pattern falls back to OFF.
            CVibrate.Type vibrationPattern = KEnum.ParseEx<CVibrate.Type>((string)settings.Get(CSettings.Name.call_init_vib_pattern, true), CVibrate.Type.OFF);
            Dispatcher.CallInitVibPatternChanged(vibrationPattern);
        }

        //---------------------------------------------------------------------------
        // メッセージビブレーションパターン変更
        //  引数：なし
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void MessageVibPatternChanged()
        {
            CVibrate.Type vibrationPattern = KEnum.ParseEx<CVibrate.Type>((string)settings.Get(CSettings.Name.message_vib_pattern, true), CVibrate.Type.OFF);
            Dispatcher.MessageVibPatternChanged(vibrationPattern);
        }

        //---------------------------------------------------------------------------
        // 着信ビープ音量変更
        //  引数：なし
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void CallInitBeepVolumeChanged()
        {
            // Beep volumes use a curve maximum of 1.0 and the receive offset, the same offset the
            // voice volume uses.
            double value = GetACurveVolume((double)settings.Get(CSettings.Name.ringer_setting), 1.0);
            double valueOff = RxVolumeOffset(value);
            Dispatcher.CallInitBeepVolumeChanged(valueOff);
        }

        //---------------------------------------------------------------------------
        // 着信ビープタイプ変更
        //  引数：preview
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void CallInitBeepTypeChanged(bool preview)
        {
            // An unparsable tone falls back to Tone1; preview is passed through unchanged.
            CBeep.Type beepType = KEnum.ParseEx<CBeep.Type>((string)settings.Get(CSettings.Name.ringer_tone, true), CBeep.Type.Tone1);
            Dispatcher.CallInitBeepTypeChanged(beepType,preview);
        }

        //---------------------------------------------------------------------------
        // メッセージビープ音量変更
        //  引数：なし
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void MessageBeepVolume()
        {
            double value = GetACurveVolume((double)settings.Get(CSettings.Name.message_ringer_setting), 1.0);
            double valueOff = RxVolumeOffset(value);
            Dispatcher.MessageBeepVolume(valueOff);
        }

        //---------------------------------------------------------------------------
        // メッセージビープタイプ変更
        //  引数：preview
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void MessageBeepType(bool preview)
        {
            CBeep.Type beepType = KEnum.ParseEx<CBeep.Type>((string)settings.Get(CSettings.Name.message_ringer_tone, true), CBeep.Type.Tone1);
            Dispatcher.MessageBeepType(beepType, preview);
        }

        //---------------------------------------------------------------------------
        // サイレントモード変更
        //  引数：なし
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void SilentModeChanged()
        {
            // Silent mode is read from the master_release setting as a bool.
            bool silentMode = (bool)settings.Get(CSettings.Name.master_release);
            Dispatcher.SilentModeChanged(silentMode);
        }

        //---------------------------------------------------------------------------
        // その他ビープ音量変更
        //  引数：なし
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void OtherBeepVolume()
        {
            double value = GetACurveVolume((double)settings.Get(CSettings.Name.other_ringer_setting), 1.0);
            double valueOff = RxVolumeOffset(value);
            Dispatcher.OtherBeepVolume(valueOff);
        }

        //---------------------------------------------------------------------------
        // その他ビープタイプ変更
        //  引数：preview
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void OtherBeepType(bool preview)
        {
            CBeep.Type beepType = KEnum.ParseEx<CBeep.Type>((string)settings.Get(CSettings.Name.other_ringer_tone, true), CBeep.Type.Tone1);
            Dispatcher.OtherBeepType(beepType, preview);
        }
        #endregion

        //---------------------------------------------------------------------------
        // 受信したメッセージをクリア設定処理
        //  引数： なし
        //  戻り値： なし
        //---------------------------------------------------------------------------
        public void SetRecvMsg(bool flag)
        {
            // The flag is read by IsRecvMsg and by the timer expiries, which redraw the received
            // message while it is set.
            RecvMsgFrag = flag;
        }

        //---------------------------------------------------------------------------
        // 受信したメッセージをクリア処理
        //  引数： なし
        //  戻り値： なし
        //---------------------------------------------------------------------------
        public void RefreshRecvMsg()
        {
            CDisplay dspl = Dispatcher.GetDisplay();
            // Acts only when the flag is set and the display holds message info. It then clears
            // the flag, empties the message text and refreshes.
            if ((RecvMsgFrag == true) && (dspl.MsgCallInfo != null))
            {
                RecvMsgFrag = false;
                dspl.MsgCallInfo.SetMessage("");
                Dispatcher.GetDisplay().Refresh();
            }
        }

        //---------------------------------------------------------------------------
        // 受信したメッセージがあるかチェック処理
        //  引数： なし
        //  戻り値：true：メッセージがある false：なし
        //---------------------------------------------------------------------------
        public bool IsRecvMsg()
        {
            return RecvMsgFrag;
        }

        //---------------------------------------------------------------------------
        // メッセージ送信
        //  引数：なし
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void SetSendMsg(bool flag)
        {
            // Cleared by the timer when the 2 s message-send display ends.
            SendMsgFrag = flag;
        }

        //---------------------------------------------------------------------------
        // メッセージ送信中判定処理
        //  引数：なし
        //  戻り値：true： 送信中 false：送信中ではない
        //---------------------------------------------------------------------------
        public bool IsSendMsg()
        {
            return SendMsgFrag;
        }

        //---------------------------------------------------------------------------
        // IsTelTalking  電話会話中かどうか (送信宛先が電話かつ送信中、あるいは受信中)
        // Returns  true:電話着信中 false:電話着信中でない
        //---------------------------------------------------------------------------
        public bool isTelTalking()
        {
            bool ret = false;
            // Returns true only when the destination is a phone number and one of these holds: PTT
            // is pushed, the talkback target is a phone call, or a phone call is being received.
            if (destSendCallInfo.CallType == CCallInfo.CallTypes.Tel)
            {
                if ((IsPttPush() == true) && (destSendCallInfo.CallType == CCallInfo.CallTypes.Tel))
                {
                    ret = true;
                }
                else if (TalkBackCallInfo.CallType == CCallInfo.CallTypes.Tel)
                {
                    ret = true;
                }
                else if (RecvCallInfo.CallType == CCallInfo.CallTypes.Tel)
                {
                    ret = true;
                }
            }
            return ret;
        }

        //---------------------------------------------------------------------------
        // 電話状態の着信を取得
        // Return 着信状態表示文字列、作成できなかった場合は、 Null文字列で返却
        //---------------------------------------------------------------------------
        public string CreateRecvTelInfo(string strRecvtmp, string telnumber)
        {
            string strinfo = "";

            // Returns an empty string, not null, when the prefix is null or the number is empty.
            // Otherwise it returns the prefix plus the number: "RX " and "100" give "RX 100", or
            // "RX Desk" when the phone list names 100 as Desk.
            if ((strRecvtmp != null) && (!string.IsNullOrEmpty(telnumber)))
            {
                // 電話番号で設定
                strinfo = strRecvtmp + telnumber ;

                // プロビジョニング情報にある場合は、設定情報に置き換える
                string callname;
                Dispatcher.GetProvIdList().GetIdList(CCallInfo.CallTypes.Tel, false, out CProvIdListItemList provIdRecvList);
                if ((provIdRecvList != null) && (provIdRecvList.Get(telnumber, CProvIdListItem.Item.Name, out callname) == true) && (callname != ""))
                {
                    strinfo = strRecvtmp + callname;
                }
            }

            return strinfo;
        }

        #region DestIDListSet
        //---------------------------------------------------------------------------
        // 具体型表示リスト設定処理
        //  引数：IDlistCallType： 具体型リストアイテム種別
        //   [注記]
        //  　 データ構造 IDListItem (UTF8)：
        //         [IDListItem 配列]
        //         配列要素（IDListItem）：
        //              members[0]  Item#       ：表示アイテム名（string型(UTF-8)）
        //              members[1]  ID          ：グループ番号（int型）
        //              members[2]  TalkGroup   ：個別館番号（string型(UTF-8)）
        //              members[3]  IDListType  ：リスト区別（all group indi tel）
        //              members[5]　K_Destid    ：具体型番号
        //  戻り値：なし
        //---------------------------------------------------------------------------
        private void SetIDlist(CCallInfo.CallTypes IDlistCallType)
        {
            // The list for the given type is cleared in place, so references already handed out by
            // GetIDLists see the new content.
            List<IDListItem> idlist = new List<IDListItem>();
            string Item = " ";
            string TalkGroup = "";
            string iconname = "";
            int id = 0;
            ushort srcid;
            ushort.TryParse((string)settings.Get(CSettings.Name.src_id), out srcid);

            // リスト
            if (IDlistCallType == CCallInfo.CallTypes.All)
            {
                //リスト表示データ削除
                idlist = AllListData;
                idlist.Clear();
            }
            if (IDlistCallType == CCallInfo.CallTypes.Individual)
            {
                //リスト表示データ削除
                idlist = IndiListData;
                idlist.Clear();
            }
            if (IDlistCallType == CCallInfo.CallTypes.Group)
            {
                //リスト表示データ削除
                idlist = GroupListData;
                idlist.Clear();
            }
            if (IDlistCallType == CCallInfo.CallTypes.Tel)
            {
                //リスト表示データ削除
                idlist = TelListData;
                idlist.Clear();
            }

            // "ALL"の表示設定
            if (IDlistCallType == CCallInfo.CallTypes.All)
            {
                iconname = "group.png";
                Item = IpRadio.Properties.Resources.IDS_IDLIST_LABEL_ALL;
                // All gets a single fixed entry with ID 0 and returns without reading
                // provisioning.
                idlist.Add(new IDListItem(Item, 0, " ", CCallInfo.CallTypes.All, 0, "", false, iconname));
                return;
            }

            // Grupのバーチャル番号
            if (IDlistCallType == CCallInfo.CallTypes.Group)
            {
                int talkgroupCount = 0;
                // If the group list fetched with true has any entries, a leading entry with the
                // talkgroup-off label takes id 0. This shifts the numbering of every later entry
                // by one.
                Dispatcher.GetProvIdList().GetIdList(IDlistCallType, true, out CProvIdListItemList provIdList);
                foreach (CProvIdListItem item in provIdList.GetArray())
                {
                    talkgroupCount++;
                }
                if (talkgroupCount != 0)
                {
                    iconname = "";
                    TalkGroup = " ";
                    Item = IpRadio.Properties.Resources.IDS_IDLIST_LABEL_TALKGROUP_OFF;
                    idlist.Add(new IDListItem(Item, id++, TalkGroup, CCallInfo.CallTypes.Group, 0, "", false, iconname));
                }
            }

            int destid = 0;
            string telNumber = "";

            // Entries from the list fetched with false are numbered consecutively; id advances
            // only for entries actually added.
            Dispatcher.GetProvIdList().GetIdList(IDlistCallType, false, out CProvIdListItemList provIdSettingList);
            foreach (CProvIdListItem item in provIdSettingList.GetArray())
            {
                destid = 0;
                telNumber = "";
                // The ID item is read twice: as text, used for phone numbers, and as an int, used
                // for numeric IDs.
                item.Get(CProvIdListItem.Item.Name, out Item);
                item.Get(CProvIdListItem.Item.ID, out telNumber);
                item.Get(CProvIdListItem.Item.ID, out destid);

                // Phone entries show the name with the number as the second line, or the number
                // alone; their numeric ID is forced to 0.
                if (IDlistCallType == CCallInfo.CallTypes.Tel)
                {
                    destid = 0;
                    iconname = "telephone.png";
                    if (string.IsNullOrEmpty(Item))
                    {
                        Item = telNumber;
                        TalkGroup = " ";
                    }
                    else
                    {
                        Item = String.Format("{0}", Item);
                        TalkGroup = String.Format("{0}", telNumber);
                    }
                }
                else
                {
                    // Other entries show the name with the five-digit ID, or just the ID as plain
                    // digits when there is no name.
                    telNumber = "";
                    if (IDlistCallType == CCallInfo.CallTypes.Individual)
                    {
                        iconname = "individual.png";
                    }
                    if (IDlistCallType == CCallInfo.CallTypes.Group)
                    {
                        iconname = "group.png";
                    }
                    // 着信設定があるかどうか
                    if (string.IsNullOrEmpty(Item))
                    {
                        Item = destid.ToString();
                        TalkGroup = " ";
                    }
                    else
                    {
                        Item = String.Format("{0}", Item);
                        TalkGroup = String.Format("{0:D5}", destid);
                    }
                }

                //IndividualアイテムのSrcIDを含まれるとき除外
                if ((IDlistCallType == CCallInfo.CallTypes.Individual) && (destid == srcid))
                {
                    // The individual entry matching the device's own src_id is skipped before id
                    // is incremented. With src_id 101 and a list of 100, 101, 102, entries 100 and
                    // 102 get ids 0 and 1.
                    continue;
                }
                idlist.Add(new IDListItem(Item, id++, TalkGroup, IDlistCallType, (ushort)destid, telNumber, false, iconname));
            }

            if (IDlistCallType == CCallInfo.CallTypes.Group)
            {
                // Group lists then append the entries of the list fetched with true, with the
                // talkgroup icon and the flag true. Unnamed ones show the five-digit ID and an
                // empty second line.
                Dispatcher.GetProvIdList().GetIdList(IDlistCallType, true, out provIdSettingList);
                foreach (CProvIdListItem item in provIdSettingList.GetArray())
                {
                    destid = 0;
                    telNumber = "";
                    item.Get(CProvIdListItem.Item.Name, out Item);
                    item.Get(CProvIdListItem.Item.ID, out telNumber);
                    item.Get(CProvIdListItem.Item.ID, out destid);

                    if (IDlistCallType == CCallInfo.CallTypes.Tel)
                    {
                        destid = 0;
                        iconname = "telephone.png";
                        if (string.IsNullOrEmpty(Item))
                        {
                            Item = telNumber;
                            TalkGroup = " ";
                        }
                        else
                        {
                            Item = String.Format("{0}", Item);
                            TalkGroup = telNumber;
                        }
                    }
                    else
                    {
                        telNumber = "";
                        if (IDlistCallType == CCallInfo.CallTypes.Individual)
                        {
                            iconname = "individual.png";
                        }
                        if (IDlistCallType == CCallInfo.CallTypes.Group)
                        {
                            iconname = "talkgroup.png";
                        }
                        if (string.IsNullOrEmpty(Item))
                        {
                            Item = String.Format("{0:D5}", destid);
                            TalkGroup = "";
                        }
                        else
                        {
                            Item = String.Format("{0}", Item);
                            TalkGroup = String.Format("{0:D5}", destid);
                        }
                    }
                    idlist.Add(new IDListItem(Item, id++, TalkGroup, IDlistCallType, (ushort)destid, telNumber, true, iconname));
                }
            }
        }

        //---------------------------------------------------------------------------
        // 指定の具体型表示リスト情報（AllGrupIndTel）
        //  引数：なし
        //  戻り値：CCallInfo.CallTypes 指定の具体型表示リスト情報（AllGrupIndTel）
        //---------------------------------------------------------------------------
        public List<IDListItem> GetIDLists(CCallInfo.CallTypes IDlistCallType)
        {
            // Returns the cached list instance for the four known types; any other type gets a new
            // empty list.
            List<IDListItem> lIDlist = new List<IDListItem>();

            // リスト情報取得
            if (IDlistCallType == CCallInfo.CallTypes.All)
            {
                lIDlist = AllListData;
            }
            if (IDlistCallType == CCallInfo.CallTypes.Individual)
            {
                lIDlist = IndiListData;
            }
            if (IDlistCallType == CCallInfo.CallTypes.Group)
            {
                lIDlist = GroupListData;
            }
            if (IDlistCallType == CCallInfo.CallTypes.Tel)
            {
                lIDlist = TelListData;
            }

            return lIDlist;
        }
        #endregion

        //---------------------------------------------------------------------------
        // ディスプレイ状態変更
        //  機能：　　表示状態 メインメニューから　None 着信(Recv)中 からの六角ボタンを押した場合
        //　　　　　 なにもしないNoneを、Noneに戻す。
        //  引数：　なし
        //  戻り値：　なし
        //---------------------------------------------------------------------------
        public void ChangeDesplayState()
        {
            // 受信メッセージがあれば受信メッセージを削除する
            if ((int)Dispatcher.GetDisplay().State > (int)CDisplay.States.ManualSet)
            {
                // Compares the display state by its numeric enum value. Any state after ManualSet
                // is reset to None; states at or before it are left as they are.
                Dispatcher.GetDisplay().State = CDisplay.States.None;
            }
        }

        //---------------------------------------------------------------------------
        // メインレベルメータ 送信時 更新処理
        //  引数：sender, args
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public double GetMicLevelPercent()
        {
            return Dispatcher.GetMicLevelPercent();
        }

        //---------------------------------------------------------------------------
        // メインレベルメータ 受信時 更新処理
        //  引数：sender, args
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public double GetSpeakerLevelPercent()
        {
            return Dispatcher.GetSpeakerLevelPercent();
        }

        ////////////////////////////////////////////////
        // Callback
        private void RecvClearDown()
        {
            // 物理キーの状態に応じて以下の処理が切り替わる
            bool isToggle = (bool)settings.Get(CSettings.Name.ptt_toggle_sw);
            // Registration is read before anything else, and the on-screen PTT button is always
            // released, even when nothing further happens.
            bool isRegist = IsRegist_Disp();
            SetDispPttButtonPressed(false);

            // 送信可能でなければ抜ける
            if (TxEnableCheck() == 0)
            {
                // Nothing more is done when transmission isn't allowed.
                return;
            }

            // 物理キー&トグル設定:  電話会話中でなくなれば切る
            if (!isRegist)
            {
                // When not registered, even counting the grace periods, PTT is turned off.
                SetPttState(PttAction.Off);
                return;
            }

            // 物理キー&トグル解除: 物理キー押下中は 処理しない
            if (IsPttKeyPressed())
            {
                // While the physical key is held, the PTT state is left to the key.
                return;
            }

            if (isToggle)
            {
                // The ClearDown case calls this only while PTT is pushed, so Toggle ends the
                // transmission just as Off does, unless the state changed in between.
                SetPttState(PttAction.Toggle);
            }
            else
            {
                SetPttState(PttAction.Off);
            }
        }
        public bool IsPttPush()
        {
            // Asks the dispatcher directly, so the result follows the dispatcher's state rather
            // than the stored button or key flags.
            return Dispatcher.IsPttPush();
        }

        //---------------------------------------------------------------------------
        // VOXスイッチ設定
        // VOX ON / OFFの切替と設定
        //  引数：なし
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void DispatcherVoxSwChange()
        {
            // VOX 取得
            bool willVox = (bool)settings.Get(CSettings.Name.vox_sw);

            // VOXレベル 取得
            int.TryParse((string)settings.Get(CSettings.Name.vox_level), out int level);

            // A vox_level that fails to parse gives 0. The switch is applied before the level.
            Dispatcher.VoxSwEnable(willVox);
            Dispatcher.VoxLevelChange(level);
        }

        //---------------------------------------------------------------------------
        // VOXアジャスト
        //  引数：なし
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void DispatcherVoxAdjust()
        {
            Dispatcher.VoxAdjust();
        }

        //---------------------------------------------------------------------------
        // PTT ON アラーム音量変更
        //  引数：なし
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void DispatcherPttOnVolume()
        {
            // PTT alert volumes use a curve maximum of 1.0 and the receive offset.
            double value = GetACurveVolume((double)settings.Get(CSettings.Name.ptt_on_volume), 1.0);
            double valueOff = RxVolumeOffset(value);
            Dispatcher.PttOnVolume(valueOff);
        }

        //---------------------------------------------------------------------------
        // PTT ON アラームタイプ変更
        //  引数：　preview プレビュー有無
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void DispatcherPttOnToneType(bool preview)
        {
            CBeep.Type beepType = KEnum.ParseEx<CBeep.Type>((string)settings.Get(CSettings.Name.ptt_on_tone, true), CBeep.Type.Tone1);
            Dispatcher.PttOnToneType(beepType, preview);
        }

        //---------------------------------------------------------------------------
        // PTT OFF アラーム音量変更
        //  引数：なし
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void DispatcherPttOffVolume()
        {
            double value = GetACurveVolume((double)settings.Get(CSettings.Name.ptt_off_volume), 1.0);
            double valueOff = RxVolumeOffset(value);
            Dispatcher.PttOffVolume(valueOff);
        }

        //---------------------------------------------------------------------------
        // PTT OFF アラームタイプ変更
        //  引数：preview
        //  戻り値：なし
        //---------------------------------------------------------------------------
        public void DispatcherPttOffToneType(bool preview)
        {
            // The PTT-off tone falls back to Tone2, while the PTT-on tone falls back to Tone1.
            CBeep.Type beepType = KEnum.ParseEx<CBeep.Type>((string)settings.Get(CSettings.Name.ptt_off_tone, true), CBeep.Type.Tone2);
            Dispatcher.PttOffToneType(beepType, preview);
        }

        //---------------------------------------------------------------------------
        // ボタンフレーム取得処理
        //  引数： なし
        //  戻り値： ボタンサイズ
        //---------------------------------------------------------------------------
        public double GetButtonFrameSize()
        {
            return ButtonFrameSize;
        }
        //---------------------------------------------------------------------------
        // ボタンフレーム取得処理
        //  引数： ボタンサイズ
        //  戻り値： なし
        //---------------------------------------------------------------------------
        public void SetButtonFrameSize(double size)
        {
            ButtonFrameSize = size;
        }

        //--------------------------------------------------------------------------
        //metadataを全てコードで送るための関数
        public void DisconnectSendRecv()
        {
            // PTT is turned off first. IsSending is then asked again, and SendVoiceEnd is called
            // directly if the session still reports sending, because SetPttState acts only on the
            // dispatcher's PTT flag.
            var sessionMgr = Dispatcher.GetSessionManager();

            if (sessionMgr.IsSending()) {
                // PTT OFF
                SetPttState(PttAction.Off);
            }
            if (sessionMgr.IsSending()) {
                // ネットワーク断に入る前に、ローカルから Clear down(metadata)を送信する
                Dispatcher.SendVoiceEnd();
            }

            // metadata で Clear down が届かないとき中継器は常に音声を送信するため、
            // ここで、ローカルからの音声送信を中止させて送信側が Clear down を送出させるようにする
            if (sessionMgr.IsReceiving() && sessionMgr.GetRecvCallInfo().CallType==CCallInfo.CallTypes.Tel) {
                // A phone call still being received is cleared down from this side.
                Dispatcher.ClrDown();
            }
        }
    }
}
