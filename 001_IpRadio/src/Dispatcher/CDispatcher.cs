/*
 * Runs a push-to-talk voice client. After login it downloads and applies provisioning files, opens
 * a network socket, and drives timers and background tasks that pass audio and packets through
 * queues, each guarded by its own lock. On the send side, OnMicInput cuts microphone bytes into
 * 640-byte blocks, MicInputTask filters and VOX-gates them, VoiceSendReq wraps them into voice
 * packets, the 40 ms timer moves one packet per tick into the send queue, and PacketSendTask
 * writes that queue to the socket. On the receive side, PacketReceiveTask parses incoming bytes
 * and handles authentication, registration, TAC replies, clear down, messages and voice, then
 * feeds the speaker queue that SpeakerOutputTask mixes with beeps and recorder playback. Open must
 * run before any of this works, and Close stops every timer and task and empties every queue;
 * state changes reach the UI through DispatcherEventHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

using Xamarin.Forms;

using CyviLix;
using AudioProcessingModuleCs.Media.Dsp.WebRtc;
using AudioProcessingModuleCs.Media;
using IpRadio.Services;
using Dalbeza.Voice.Service;
using Dalbeza.Shared.Services;

using Dalbeza.Shared;
using System.Net;

namespace IpRadio.Dispatcher
{
    /// <summary>
    /// Only the queues are protected by lock objects; each queue has its own lock, and no method
    /// here nests one queue lock inside another. Flags and counters are shared between timer
    /// callbacks, the background tasks and public callers.
    /// </summary>
    public class CDispatcher
    {
        /// <summary>
        /// Result of Open and Close. Close returns Ok on every path, and Open returns SocketError
        /// only when NetworkStart cannot open the socket.
        /// </summary>
        public enum DpResult
        {
            Ok = 0,
            Failed = 1,
            SocketError = 2,
        }

        /// <summary>
        /// Bit flags tested against gpsNotice, which comes from the provisioning key gps_notice.
        /// PERIODIC enables the timed sends in OnGpsSendTimer and PTT sends one position report on
        /// each SendVoiceStart. For example, gps_notice 3 enables both.
        /// </summary>
        public enum GpsNoticeType
        {
            PERIODIC = 0x01,
            PTT = 0x02,
            EMER = 0x4,
        }

        /// <summary>
        /// Monotonic clock started in Initialize. The mute window (muteStartTime) and the speaker
        /// idle window (LastSpeakerTime) are both measured against its ElapsedMilliseconds.
        /// </summary>
        private readonly Stopwatch timerSw = new Stopwatch();

        /// <summary>高分解能タイマー</summary>
        private KHrTimer hrTimer = new KHrTimer();
        /// <summary>高分解能タイマーの時間(ms)</summary>
        private readonly int hrTimerInterval = 40;
        /// <summary>高分解能タイマーで送受信する１通信分の音声データのバイトサイズ</summary>
        private readonly int voiceSize;
        /// <summary>100msタイマー</summary>
        private KNmTimer timer100ms = new KNmTimer();
        /// <summary>100msタイマーの時間(ms)</summary>
        private readonly int timer100msInterval = 100;
        /// <summary>
        /// Incremented on every 100 ms tick. Level meters are reported only on even values, so the
        /// UI receives a level update at most every 200 ms.
        /// </summary>
        private long timer100msCounter = 0;
        /// <summary>1秒タイマー</summary>
        private KNmTimer timer1sec = new KNmTimer();
        /// <summary>1秒タイマーの時間(ms)</summary>
        private readonly int timer1secInterval = 1000;
        /// <summary>Beep繰り返しタイマー</summary>
        private KNmTimer beepRepeattimer = new KNmTimer();
        /// <summary>Beep繰り返しタイマーの時間(ms)</summary>
        private readonly int beepRepeatTimerInterval = 500;
        /// <summary>
        /// Counts 500 ms beep-timer ticks. Only even ticks play the no-send beep, which gives one
        /// beep per second, while the TOT penalty beep plays on every tick.
        /// </summary>
        private long beepRepeatTimerTick = 0;

        /// <summary>登録処理管理</summary>
        private CRegistManager registManager = new CRegistManager();
        /// <summary>
        /// Number of upcoming voice packets that must carry the registration request flag. It is
        /// loaded from registManager.GetSendCount() when registration falls due while PTT is held,
        /// and VoiceSendReq decrements it once per packet.
        /// </summary>
        private int registVoiceSendCount = 0;
        /// <summary>
        /// Pending count of outgoing voice packets that should carry TacResp Ok. It grows when a
        /// TAC request arrives for the call this device is sending, shrinks by one per packet in
        /// VoiceSendReq, and SendVoiceEnd resets it to 0.
        /// </summary>
        private int tacRespVoiceSend = 0;
        /// <summary>
        /// Same as tacRespVoiceSend but for message requests; it sets DataResp instead.
        /// VoiceSendReq serves pending TAC responses first, so data responses wait until the TAC
        /// count reaches 0.
        /// </summary>
        private int dataRespVoiceSend = 0;

        /// <summary>スピーカー出力キュー</summary>
        readonly private Queue<CVoice> speakerOutputQueue = new Queue<CVoice>();
        /// <summary>スピーカー出力キュークラスのpublicメソッドの再入を防止するためのロックオブジェクト</summary>
        readonly private object speakerOutputQueueLock = new object();
        /// <summary>スピーカー出力キューのバッファリングパケット数</summary>
        private int speakerBufferingCount = 2;
        /// <summary>
        /// Upper bound on speaker queue depth; SpeakerOutputTask drops the oldest blocks above it.
        /// OnUpdateProvisioning sets it to the buffering count plus 20, or to 101 when jitter_size
        /// is below one 40 ms block.
        /// </summary>
        private int speakerBufferingLimit = 20;

        /// <summary>ビープ出力キュー</summary>
        readonly private Queue<CVoice> beepOutputQueue = new Queue<CVoice>();
        /// <summary>ビープ出力キュークラスのpublicメソッドの再入を防止するためのロックオブジェクト</summary>
        readonly private object beepOutputQueueLock = new object();

        /// <summary>送信キュー</summary>
        readonly private Queue<CVoice> micInputQueue = new Queue<CVoice>();
        /// <summary>送信キュークラスのpublicメソッドの再入を防止するためのロックオブジェクト</summary>
        readonly private object micInputQueueLock = new object();

        /// <summary>マイク入力キュー上限</summary>
        readonly private int micInputCountLimit = 6;
        /// <summary>
        /// When MicInputTask's outgoing block queue grows past micInputCountLimit (6), it is
        /// trimmed from the front down to this count (4). The oldest audio is discarded so that
        /// send latency stays bounded.
        /// </summary>
        readonly private int micInputCountMin = 4;

        /// <summary>音声送信キュー</summary>
        readonly private Queue<CPacket> voicePacketQueue = new Queue<CPacket>();
        /// <summary>音声送信キュークラスのpublicメソッドの再入を防止するためのロックオブジェクト</summary>
        readonly private object voicePacketQueueLock = new object();

        /// <summary>データ送信キュー</summary>
        readonly private Queue<CPacket> dataPacketQueue = new Queue<CPacket>();
        /// <summary>データ送信キュークラスのpublicメソッドの再入を防止するためのロックオブジェクト</summary>
        readonly private object dataPacketQueueLock = new object();
        /// <summary>
        /// Number of copies of each text message that MessageSend enqueues. Provisioning sets it to
        /// data_retry_cnt + 1, so a retry count of 2 sends 3 copies.
        /// </summary>
        private int messageSendCount = 2;

        /// <summary>TAC 自動送信回数</summary>
        private int autoVoiceSendCount = 2;

        /// <summary>送信キュー</summary>
        readonly private Queue<CPacket> sendPacketQueue = new Queue<CPacket>();
        /// <summary>送信キュークラスのpublicメソッドの再入を防止するためのロックオブジェクト</summary>
        readonly private object sendPacketQueueLock = new object();

        /// <summary>受信キュー</summary>
        readonly private Queue<byte[]> recvPacketQueue = new Queue<byte[]>();
        /// <summary>
        /// Holds received bytes that CPacket.BufferQueueToPacketQueue could not turn into packets.
        /// PacketReceiveTask puts them in front of newly received bytes on its next pass, so data
        /// split across reads stays in order.
        /// </summary>
        readonly private Queue<byte[]> remineRecvPacketQueue = new Queue<byte[]>();
        /// <summary>受信キュークラスのpublicメソッドの再入を防止するためのロックオブジェクト</summary>
        readonly private object recvPacketQueueLock = new object();
        /// <summary>
        /// Guards remineRecvPacketQueue. Only PacketReceiveTask and Close touch that queue.
        /// </summary>
        readonly private object remineRecvPacketQueueLock = new object();

        /// <summary>
        /// Pause between gpsGetTask iterations, in ms. Divided by 1000, it is also the lower limit
        /// (1 second) for the interval passed to the locator.
        /// </summary>
        private readonly int gpsIntervalTime = 1000;
        /// <summary>
        /// Location source polled by gpsGetTask. Its result is stored as text in gpsNmeaString.
        /// </summary>
        private CGps gps = new CGps();
        /// <summary>
        /// Latest NMEA text returned by gps. It is written by gpsGetTask and read by GpsSend when
        /// building position packets, and it stays null until the first successful read.
        /// </summary>
        public string gpsNmeaString;

        /// <summary>
        /// Bit mask of GpsNoticeType values from provisioning. A value of 0 makes isGpsGet return
        /// false, so no location polling happens.
        /// </summary>
        private int gpsNotice = 0;

        /// <summary>1秒タイマー</summary>
        private KNmTimer gpsSendTimer = new KNmTimer();
        /// <summary>任意時間ごとに位置情報を送信するタイマーの時間(ms)</summary>
        private readonly int gpsSendTimerInterval = 1000;
        /// <summary>
        /// Seconds between periodic position packets, counted in 1 s ticks of gpsSendTimer.
        /// gpsGetTask also halves it to get the locator update interval.
        /// </summary>
        private int gpsSendInterval = 120;
        /// <summary>
        /// Each position report is enqueued this many times as separate data packets.
        /// </summary>
        private int gpsSendCount = 2;
        /// <summary>
        /// Count of 1 s GPS timer ticks. A periodic report goes out when the count is a multiple of
        /// gpsSendInterval, so an interval of 120 sends at ticks 120, 240, 360 and so on.
        /// </summary>
        private long gpsSendTimerTick = 0;

        /// <summary>
        /// Cancels gpsGetTask. That loop checks the token itself because it does not wait on
        /// taskStopEvent.
        /// </summary>
        private CancellationTokenSource gpsTaskToken;
        /// <summary>
        /// Handle that Close waits on through CancelAndWaitTask.
        /// </summary>
        private Task gpsTask;

        /// <summary>
        /// Token for the receive task. The loop itself exits through taskStopEvent or isRunning.
        /// </summary>
        private CancellationTokenSource packetRecvTaskToken;
        /// <summary>
        /// Runs PacketReceiveTask; set in Open and cleared by CancelAndWaitTask.
        /// </summary>
        private Task packetRecvTask;
        /// <summary>
        /// Auto-reset signal set by OnPacketReceive for each arriving buffer. Any burst of signals
        /// wakes the receive task, and it then drains everything queued.
        /// </summary>
        private EventWaitHandle packetRecvTaskEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

        /// <summary>
        /// Token for the send task, created in Open.
        /// </summary>
        private CancellationTokenSource packetSendTaskToken;
        /// <summary>
        /// Runs PacketSendTask, which writes queued packets to the socket.
        /// </summary>
        private Task packetSendTask;
        /// <summary>
        /// Auto-reset signal set whenever a packet is placed in sendPacketQueue, by the 40 ms voice
        /// tick, the 100 ms data tick or a remote-control reply.
        /// </summary>
        private EventWaitHandle packetSendTaskEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

        /// <summary>
        /// Token for the speaker output task.
        /// </summary>
        private CancellationTokenSource speakerTaskToken;
        /// <summary>
        /// Runs SpeakerOutputTask for the lifetime of an Open.
        /// </summary>
        private Task speakerTask;
        /// <summary>
        /// Set on every 40 ms high-resolution tick. SpeakerOutputTask also sets it itself when the
        /// player accepted a block with a small return value, so it can write again straight away.
        /// </summary>
        private EventWaitHandle speakerTaskEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

        /// <summary>
        /// Time of the last speaker block that contained voice, beep or playback. For 1000 ms after
        /// it, SpeakerOutputTask keeps writing silent blocks.
        /// </summary>
        private long LastSpeakerTime = 0;

        /// <summary>
        /// Start of a mute window, or 0 for none. While less than muteTime (1000 ms) has passed,
        /// AudioPlayerOutput zeroes each block; after that it resets this field to 0. Route changes
        /// in EnableSpeakerphone and EnableBluetoothHeadset set it.
        /// </summary>
        private long muteStartTime = 0;
        private long muteTime = 1000;

        /// <summary>
        /// Token for MicInputTask.
        /// </summary>
        private CancellationTokenSource micTaskToken;
        /// <summary>
        /// Auto-reset signal set after every microphone callback, including suppressed ones, so
        /// MicInputTask can also clear its own queues.
        /// </summary>
        private EventWaitHandle micTaskEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        /// <summary>
        /// Beep played each time MicCaptureStart gets CannnotRecord from the recorder service.
        /// </summary>
        private CBeep.Type MicErrorBeep = CBeep.Type.Error1;

        /// <summary>
        /// Manual-reset stop signal shared by every waiting task. Close sets it so that each
        /// WaitAny returns index 0 and the loop exits, and Open resets it before starting new
        /// tasks. Manual reset lets a single Set wake all of them.
        /// </summary>
        private EventWaitHandle taskStopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

        /// <summary>
        /// Microphone bytes left over from the last callback, shorter than one voiceSize block.
        /// OnMicInput puts them in front of the next callback's bytes, and they are dropped when
        /// capture stops or input is suppressed.
        /// </summary>
        byte[] micTmpBuffer = null;
        /// <summary>
        /// Runs MicInputTask and is awaited by Close.
        /// </summary>
        Task micTask;
        /// <summary>
        /// Mirrors the result of the last MicCaptureStart and is cleared by MicCaptureStop. VOX and
        /// the forced-capture logic test it to avoid starting capture twice.
        /// </summary>
        private bool isMicCapturing = false;
        /// <summary>
        /// Gain applied to outgoing voice and to the microphone level meter.
        /// </summary>
        private double micVolume;
        /// <summary>
        /// True after a successful VoicePlayerStart and false after VoicePlayerStop.
        /// OnPhoneStateEventChanged uses it to restart the player when the phone returns to idle.
        /// </summary>
        private bool isVoicePlaying = false;
        /// <summary>
        /// Received voice payloads are loaded into CVoice as this type, and outgoing microphone
        /// blocks are converted to it before packetising.
        /// </summary>
        readonly private CVoice.Type voiceType = CVoice.Type.G711;        // 送受信音声符号属性とmicBufferRing, speakerBufferRing, voice[], audioFaremwork.Read()で受け渡す charactorsのバッファサイズを合わせる必要があるので注意する

        /// <summary>
        /// Output routing mode: normal, auto or voip. In auto, communication mode is switched on
        /// only while sending or receiving, and outputDelay adds leading silence to tones and
        /// received audio.
        /// </summary>
        private CSettings.OutputMode outputMode;
        /// <summary>
        /// Result of UpdateModeCommunication. It is passed to the player and recorder services, and
        /// while it is false SpeakerOutputTask doubles voice gain on one device model.
        /// </summary>
        private bool isModeInCommunication = false;
        /// <summary>
        /// Extra lead-in delay in ms for auto mode. It is converted to 40 ms silent blocks, for
        /// example 200 ms becomes 5 blocks.
        /// </summary>
        private int outputDelay;
        /// <summary>
        /// Speaker ticks left during which silent blocks are still written. EnableSpeakerphone sets
        /// it to 20 when communication mode flips, which is 800 ms at 40 ms per tick.
        /// </summary>
        private int dummySpeakerOut = 0;
        /// <summary>
        /// Last requested speakerphone state. It is reused whenever routing is recomputed after a
        /// headphone or mode change.
        /// </summary>
        private bool isSpeakerphone;
        /// <summary>
        /// Bluetooth headset choice, kept so VoicePlayerStart can be repeated with the same routing
        /// after a phone call.
        /// </summary>
        private bool isBluetoothHeadset;

        /// <summary>
        /// Changed only through PttPush and PttRelease, so the PttPush and PttRelease events fire
        /// only on real transitions.
        /// </summary>
        private bool isPttPush = false;

        /// <summary>
        /// Connection to the voice server. NetworkStart opens it and attaches handlers, and
        /// NetworkStop closes it and detaches them.
        /// </summary>
        private KTcpClient networkSocket = new KSslClient();

        /// <summary>
        /// Gain applied to received voice when SpeakerOutputTask mixes it with beeps and playback.
        /// </summary>
        private double voiceVolume;

        /// <summary>
        /// Last sampled wired-headphone state. On1secIntervalTimer compares it with the live value
        /// to detect plugging and unplugging.
        /// </summary>
        public bool isWiredHeadPhone = false;

        /// <summary>
        /// Peak outgoing level since the last meter report, clamped to 1.0. On100msIntervalTimer
        /// reports it and resets it to 0 every 200 ms.
        /// </summary>
        private double micLevelPercent;
        /// <summary>
        /// Last reported microphone level; an event is raised only when the new peak differs from
        /// it.
        /// </summary>
        private double micLevelPercentOld;

        /// <summary>
        /// Source of the random starting voice sequence number for each Open.
        /// </summary>
        private Random rand = new Random();
        /// <summary>
        /// Sequence number put into each voice packet. It runs from 1 to 65535 and skips 0 on
        /// wrap-around.
        /// </summary>
        private ushort voiceSeqNum;

        /// <summary>
        /// When true, played blocks are registered with webRtcFilter and microphone blocks pass
        /// through it before sending.
        /// </summary>
        private bool isEcoCanceler;
        /// <summary>
        /// Echo canceller. AudioPlayerOutput feeds it every played block and MicInputTask writes
        /// every outgoing microphone block to it, then reads back filtered frames.
        /// </summary>
        private WebRtcFilter webRtcFilter = new WebRtcFilter(240, 100, new AudioFormat(8000, 40, 1, 16), new AudioFormat(8000, 40, 1, 16), enableAs: true);/*240 > 160*/

        /// <summary>透過モードテスト</summary>
        private bool firstMicNotice = false;

        /// <summary>
        /// Provisioning tx_inhibit flag. While true, MessageSend refuses to send and plays
        /// TxInhibitErrorBeep.
        /// </summary>
        private bool isTxInhibit = false;

        /// <summary>
        /// True when tot_tone parses to tone1; a value that cannot be parsed also counts as tone1.
        /// It enables the beep on TOT Alert.
        /// </summary>
        private bool isTotToneEnable;
        /// <summary>
        /// Whether TOT alerts and penalties also apply to Tel calls; it defaults to on when tot_tel
        /// cannot be parsed.
        /// </summary>
        private bool isTotTel;

        /// <summary>スピーカ出力レベル(％)</summary>
        private double speakerLevelPercent;
        /// <summary>
        /// Previously reported speaker level; UpdateSpeakerLevel fires only when the current peak
        /// differs from it.
        /// </summary>
        private double speakerLevelPercentOld;

        /// <summary>
        /// Display name taken from the provisioning key name.
        /// </summary>
        public string myName;

        /// <summary>
        /// When true, vibration is skipped and every speaker block is zeroed before it is written.
        /// </summary>
        private bool silentMode;

        /// <summary>
        /// Provisioning tac flag. It enables TAC requests for Individual and Tel voice calls and
        /// for Individual messages.
        /// </summary>
        private bool isSendTac = false;

        /// <summary>
        /// Tracks the send and receive calls, talkback timing and TAC/message request flags, and
        /// reports changes through OnSessionManagerEventHandler.
        /// </summary>
        private CSessionManager sessionManager = new CSessionManager();

        /// <summary>
        /// Copy of the current destination, taken when PTT capture starts successfully in
        /// SendVoiceStart.
        /// </summary>
        private CCallInfo destSendCallInfo = new CCallInfo();

        /// <summary>
        /// Current talkgroup ID, where 0 means none. CheckInitTalkgroup and CheckDefaultDest set
        /// it, and SetTalkgroup spreads it to the session manager and to the call infos.
        /// </summary>
        public ushort talkgroup = 0;
        /// <summary>
        /// Priority flag from pri_call. It is copied into the manual and current destinations.
        /// </summary>
        public bool prioCall = false;

        /// <summary>
        /// Destination chosen by the user or by provisioning. Every change through
        /// SetDestManualCallInfo is mirrored into destCurrentCallInfo.
        /// </summary>
        private CCallInfo destManualCallInfo = new CCallInfo();
        /// <summary>
        /// Destination used for the next transmission and for TAC replies. Received calls with
        /// talkback time can redirect it to the caller.
        /// </summary>
        private CCallInfo destCurrentCallInfo = new CCallInfo();
        /// <summary>
        /// Standby destination. SetDestDefaultCallInfo also writes it to settings, and TalkbackEnd
        /// restores the manual destination from it.
        /// </summary>
        private CCallInfo destDefaultCallInfo = new CCallInfo();

        /// <summary>
        /// Last received voice call. NewRecv starts a new call on it and RTPRelease sets its type
        /// to None.
        /// </summary>
        private CCallInfo recvVoiceCallInfo = new CCallInfo();
        /// <summary>
        /// Last accepted text message. An identical message from the same call within 5000 ms is
        /// rejected as a repeat.
        /// </summary>
        private CCallInfo recvMsgCallInfo = new CCallInfo();
        /// <summary>
        /// Last TAC or data response accepted. A repeat with the same call and response within 5000
        /// ms is cleared to None so it is not acted on twice.
        /// </summary>
        private CCallInfo tacRespCallInfo = new CCallInfo();

        /// <summary>
        /// Histories for voice, messages and Tel calls in each direction, each stored under its own
        /// folder and filled from the event handler and MessageSend.
        /// </summary>
        private CHistory sendHistory = new CHistory("history/snd/");
        private CHistory recvHistory = new CHistory("history/rcv/");
        private CHistory sendMsgHistory = new CHistory("history/msgSnd/");
        private CHistory recvMsgHistory = new CHistory("history/msgRcv/");
        private CHistory sendTelHistory = new CHistory("history/telSnd/");
        private CHistory recvTelHistory = new CHistory("history/telRcv/");

        /// <summary>
        /// Vibration patterns, beep types and beep levels below are set through the public setters
        /// and used for call-start, message, PTT and error cues.
        /// </summary>
        private CVibrate.Type callInitVibPatternType;
        private CVibrate.Type messageVibPatternType;

        private double callInitBeepLevel;
        private CBeep.Type callInitBeepType;

        private double messageBeepLevel;
        private CBeep.Type messageBeepType;

        private double otherBeepLevel;
        private CBeep.Type TxInhibitErrorBeep = CBeep.Type.Error1;

        private double pttOnToneVolume;
        private CBeep.Type pttOnToneType;

        private double pttOffToneVolume;

        /// <summary>
        /// Transmission time-out manager. PttOn and PttOff bracket each transmission, and its
        /// notifications arrive in OnTotNotify.
        /// </summary>
        private CTotManager totManager = new CTotManager();
        private CBeep.Type TotBeep = CBeep.Type.TacTone;
        /// <summary>
        /// Starts as true, so OnMicInput and MicInputTask discard microphone audio until totManager
        /// reports None or PenaltyEnd.
        /// </summary>
        private bool isTotPenaltyEnable = true;
        private CBeep.Type TotPenaltyBeep = CBeep.Type.Error1;

        private CBeep.Type TacOkBeep = CBeep.Type.TacTone;
        private CBeep.Type TacNgBeep = CBeep.Type.Error1;
        /// <summary>
        /// A TAC or message request with no response after this many ms (measured from the new
        /// call) is cancelled with a failure beep in On100msIntervalTimer.
        /// </summary>
        private int sendTacTimeout = 3000;

        /// <summary>
        /// Vibrator used by VibrateOutput.
        /// </summary>
        CVibrate vibrate = new CVibrate();

        /// <summary>
        /// Tone played on PTT release when pttOffToneVolume is above 0.
        /// </summary>
        CBeep.Type pttOffToneType = CBeep.Type.Tone2;

        /// <summary>
        /// Recorder for received voice, with its own history under history/voice/.
        /// </summary>
        private CVoiceRecorder voiceRecorder = new CVoiceRecorder("history/voice/");
        /// <summary>
        /// User switch for recording. When false, NewRecv does not start recording.
        /// </summary>
        private bool isVoiceRecorder = true;

        /// <summary>
        /// True while a higher-priority received call overrides this device's transmission.
        /// VoiceSendReq then drops voice packets unless sessionManager reports clear down, and the
        /// beep timer plays noSendBeep once per second while PTT is held.
        /// </summary>
        private bool noSend = false;
        private CBeep.Type noSendBeep = CBeep.Type.Error2;

        /// <summary>
        /// Destination display mode from provisioning. When it is all or txrx, incoming calls also
        /// replace the default destination.
        /// </summary>
        public CProvConfig.LcdDestMode destLcd;
        /// <summary>
        /// Whether All Call is offered as a destination; it decides the fallback in
        /// CheckDefaultDest.
        /// </summary>
        public bool isDispAllCall = true;
        /// <summary>
        /// Select mode: when true, the destination comes from the ID list instead of def_id_type
        /// and def_id.
        /// </summary>
        public bool idListSel = false;
        /// <summary>
        /// Index into the ID list used as the first destination in select mode; 0 means All Call.
        /// </summary>
        public int idListTop = 0;
        /// <summary>
        /// When false, CheckDefaultDest sets the destination to None, and received calls never
        /// change the default destination.
        /// </summary>
        public bool standbyCall = true;

        /// <summary>
        /// Default call type when select mode is off, parsed from def_id_type.
        /// </summary>
        public CCallInfo.CallTypes defCallType;
        /// <summary>
        /// Default destination ID when select mode is off.
        /// </summary>
        public ushort defDstID = 0;

        /// <summary>
        /// Network type filled in by the RSSI query each second and attached to every outgoing
        /// packet.
        /// </summary>
        private RssiNetworkType networkType;
        /// <summary>
        /// Signal strength from the 1 s timer; it is long.MinValue until the first reading.
        /// </summary>
        private long networkRssi = long.MinValue;
        /// <summary>
        /// Antenna value returned alongside the RSSI.
        /// </summary>
        private long networkAnt = long.MinValue;

        /*provisiong processing*/
        private CProvConfig provConfig = new CProvConfig();
        /// <summary>
        /// ID list: destinations with call type, talkgroup flag and priority, loaded from
        /// provIdListName.
        /// </summary>
        private CProvIdList provIdList = new CProvIdList();
        /// <summary>
        /// Message list loaded from provMsgName when the file exists.
        /// </summary>
        private CProvMsgList provMsgList = new CProvMsgList();
        /// <summary>
        /// Status list loaded from provStatusName when the file exists.
        /// </summary>
        private CProvStatusList provStatusList = new CProvStatusList();

        /// <summary>
        /// Passed unchanged to every provisioning Load call.
        /// </summary>
        private string provKey = "iptrx";
        /// <summary>
        /// Path of the required configuration file. HasValidProvisioningFiles checks only this one.
        /// </summary>
        private string provCfgName = "prov/appconfig.cfg";
        /// <summary>
        /// Optional lists: a missing file is skipped when loading, but a file that exists and fails
        /// to load counts as a provisioning failure.
        /// </summary>
        private string provIdListName = "prov/iptrxidlist.csv";
        private string provMsgName = "prov/iptrxmsg.csv";
        private string provStatusName = "prov/iptrxstatus.csv";

        /// <summary>
        /// Set on any failure in OnLoginSuccessHandler; together with provApplyFailed it makes
        /// IsProvisioningFailed true.
        /// </summary>
        private bool provDownloadFailed = false;
        /// <summary>
        /// Set when the configuration cannot be applied or the server answered with an error for
        /// it. While true, Open starts nothing and AuthTokenSend sends nothing.
        /// </summary>
        private bool provApplyFailed = false;
        /// <summary>
        /// Set once a provisioning attempt ends, whether it succeeded or failed. AuthTokenSend
        /// waits for it.
        /// </summary>
        private bool provFinished = false;

        /// <summary>
        /// True when the device model matches a fixed model string, compared case-insensitively.
        /// </summary>
        public bool IsDuraforce = string.Compare(Xamarin.Essentials.DeviceInfo.Model, "KC-S702", true) == 0;

        /// <summary>
        /// Client for the configuration server. It handles login, token storage and file download,
        /// and its login events reach the handlers attached in Initialize.
        /// </summary>
        private CCfgClient cfgClient = new CCfgClient();

        /// <summary>
        /// True between Open and Close. Every task loop and isGpsGet test it.
        /// </summary>
        private bool isRunning = false;

        /// <summary>VOX</summary>
        private int soundCount = 0;
        /// <summary>
        /// User VOX switch. IsVox additionally requires wired headphones to be plugged in.
        /// </summary>
        private bool isVoxSw = false;
        /// <summary>
        /// Average level of the latest filtered microphone block. It is compared with
        /// voxDetectThresh for VOX detection.
        /// </summary>
        public int voxLevelHpfAvg = 0;
        /// <summary>
        /// Upper limit that VoxLevelChange clamps thresholds to.
        /// </summary>
        private const int maxVoxLevel = 30000;
        /// <summary>
        /// Lower limit that VoxLevelChange clamps thresholds to.
        /// </summary>
        private const int minVoxLevel = 1;
        /// <summary>
        /// Mean of the last 50 block averages, which is 2 seconds at 40 ms per block. VoxAdjust
        /// uses twice this value as the new threshold.
        /// </summary>
        public double voxLevelAvg2sec = 0;
        /// <summary>
        /// While true, VOX blocks are not sent and VoxOn is not raised. It is cleared as soon as a
        /// block falls below the threshold, so the speaker must pause before VOX can trigger again.
        /// </summary>
        private bool voxOperationProhibited = false;
        /// <summary>
        /// Current VOX threshold compared with voxLevelHpfAvg; set by VoxLevelChange.
        /// </summary>
        private int voxDetectThresh = 30;
        /// <summary>
        /// Sliding window of recent block averages used by SetAverageData.
        /// </summary>
        private List<int> voiceAvgList = new List<int>();

        /// <summary>
        /// Countdown in seconds, set from outside and handled by On1secIntervalTimer. While it is
        /// above 1, the microphone is opened without PTT; a negative value cancels the forced
        /// capture.
        /// </summary>
        public int ForceMicCaptureCount = 0;
        /// <summary>
        /// True while the microphone was opened by the forced-capture countdown. Audio captured
        /// then is discarded, not sent.
        /// </summary>
        private bool bForceMicCapture = false;

        /// <summary>
        /// Raised near the end of a successful OnUpdateProvisioning, after the settings are applied
        /// and before Open.
        /// </summary>
        public event EventHandler<CProvConfig> OnEventUpdateProvisioning;

        /// <summary>
        /// Peak outgoing level since the last meter reset, from 0.0 to 1.0.
        /// </summary>
        public double GetMicLevelPercent()
        {
            return micLevelPercent;
        }

        /// <summary>
        /// Peak received-voice level since the last meter reset.
        /// </summary>
        public double GetSpeakerLevelPercent()
        {
            return speakerLevelPercent;
        }

        public CProvConfig GetProvConfig()
        {
            return provConfig;
        }

        public CProvIdList GetProvIdList()
        {
            return provIdList;
        }

        public CProvMsgList GetProvMsgList()
        {
            return provMsgList;
        }

        public CProvStatusList GetProvStatusList()
        {
            return provStatusList;
        }

        public CSessionManager GetSessionManager()
        {
            return sessionManager;
        }

        public CCallInfo GetDestSendCallInfo()
        {
            return destSendCallInfo;
        }

        public CCallInfo GetDestManualCallInfo()
        {
            return destManualCallInfo;
        }

        public CCallInfo GetDestCurrentCallInfo()
        {
            return destCurrentCallInfo;
        }

        public CCallInfo GetDestDefaultCallInfo()
        {
            return destDefaultCallInfo;
        }

        public CCallInfo GetRecvVoiceCallInfo()
        {
            return recvVoiceCallInfo;
        }

        public CCallInfo GetRecvMsgCallInfo()
        {
            return recvMsgCallInfo;
        }

        public CCallInfo GetTacRespCallInfo()
        {
            return tacRespCallInfo;
        }

        /// <summary>
        /// The history getters return the same instances the dispatcher appends to, so changes made
        /// by callers are shared.
        /// </summary>
        public CHistory GetsendHistory()
        {
            return sendHistory;
        }

        public CHistory GetrecvHistory()
        {
            return recvHistory;
        }

        public CHistory GetsendMsgHistory()
        {
            return sendMsgHistory;
        }

        public CHistory GetrecvMsgHistory()
        {
            return recvMsgHistory;
        }

        public CHistory GetsendTelHistory()
        {
            return sendTelHistory;
        }

        public CHistory GetrecvTelHistory()
        {
            return recvTelHistory;
        }

        /// <summary>
        /// The recording history is owned by voiceRecorder and not by this class.
        /// </summary>
        public CHistory GetrecordingHistory()
        {
            return voiceRecorder.GetHistory();
        }

        public CVoiceRecorder GetVoiceRecorder()
        {
            return voiceRecorder;
        }

        /// <summary>Provisioning情報が不完全</summary>
        private bool provFailed => provDownloadFailed || provApplyFailed;

        public event EventHandler<CCfgLoginParams> OnLoginFailure;

        public event EventHandler<CCfgLoginParams> OnLoginSuccess;

        /// <summary>
        /// Raised with true before a login request is sent and with false after it returns.
        /// </summary>
        public event EventHandler<bool> OnLoginProgress;

        private CDisplay display = new CDisplay();

        public CDisplay GetDisplay()
        {
            return display;
        }

        /// <summary>
        /// Subscriptions go straight to display.OnRefresh, so handlers live on the CDisplay
        /// instance.
        /// </summary>
        public event CDisplay.DisplayHandler OnDisplayRefresh
        {
            add
            {
                display.OnRefresh += value;
            }
            remove
            {
                display.OnRefresh -= value;
            }
        }

        /// <summary>
        /// Single notification channel for the UI. It is raised from timer callbacks and background
        /// tasks as well as from calling threads.
        /// </summary>
        public event EventHandler<CDispatcherEvent> DispatcherEventHandler;

        /// <summary>
        /// False while Initialize runs and true at its end, whether or not login succeeded.
        /// </summary>
        public bool IsInitialized { get; protected set; }

        public CDispatcher()
        {
            DBG.MSG($"CDispatcher ()\n");

            // Block size for all audio queues: 16000 × (40 / 1000) = 640 bytes per 40 ms timer
            // tick. Microphone chunks, beep chunks and silent fills all use this size.
            this.voiceSize = (int)(16000 * (this.hrTimerInterval / 1000.0f));

        }

        /// <summary>
        /// Prepares audio, phone state, histories and login handlers. It then tries a token login
        /// using the saved server and username, and returns that login's result, or false when
        /// there is no token.
        /// </summary>
        public async Task<bool> Initialize()
        {
            bool result = false;
            DBG.MSG($"CDispatcher.Initialize\n");
            this.IsInitialized = false;

            // Beep waveforms must be ready before any BeepOutput call.
            CBeep.Initialize();

            IVoiceCommonService voiceService = DependencyService.Get<IVoiceCommonService>();
            voiceService.PrepareRecording();

            IPhoneStateService phoneStateService = DependencyService.Get<IPhoneStateService>();
            // The handler is attached before phoneStateService.Initialize, so a state event raised
            // during initialisation still reaches OnPhoneStateEventChanged.
            phoneStateService.OnStateChange += OnPhoneStateEventChanged;
            phoneStateService.Initialize();

            // Started once here; all mute and idle timing depends on it running.
            this.timerSw.Start();

            // Initialize history
            this.sendHistory.Initialize();
            // Each history loads its stored entries before any new entry can be added.
            this.recvHistory.Initialize();
            this.sendMsgHistory.Initialize();
            this.recvMsgHistory.Initialize();
            this.sendTelHistory.Initialize();
            this.recvTelHistory.Initialize();
            this.voiceRecorder.Initialize();

            /*get config server auth info*/
            this.cfgClient.OnLoginFailure += OnLoginFailureHandler;
            // Attached before any login attempt, so the result of the token login below reaches
            // OnLoginSuccessHandler or OnLoginFailureHandler.
            this.cfgClient.OnLoginSuccess += OnLoginSuccessHandler;

            /*regist authorization event handler*/
            this.registManager.OnEvent += OnRegistEventHandler;

            // Server and username come from saved settings; the third value needed for a token
            // login is the stored token.
            var settings = App.Settings;
            var cfgServer = (string)settings.Get(CSettings.Name.auth_server, false);
            var cfgUsername = (string)settings.Get(CSettings.Name.auth_username, false);
            try
            {
                // An empty server or username throws into the catch below, which blanks
                // ScrambleToken before the token check.
                if (cfgServer == null || cfgServer == "")
                {
                    throw new Exception("cfgServer is empty");
                }
                if (cfgUsername == null || cfgUsername == "")
                {
                    throw new Exception("cfgUsername is empty");
                }
                // 保存済みトークンを復元
                Task.Run(async () => { await cfgClient.RestoreToken(); }).Wait();
            }
            catch (Exception e)
            {
                DBG.INFO($"CDispatcher.Initialize - Exception: {e.Message}");
                // Every failure above, including a failed token restore, ends here.
                cfgClient.ScrambleToken = "";
            }

            // With no token, failure is reported with empty parameters and no network request is
            // made.
            if (cfgClient.authToken == "")
            {
                OnLoginFailure?.Invoke(this, new CCfgLoginParams(null, null, 0));
            }
            else
            {
                try
                {
                    // The token login result becomes this method's return value.
                    result = await LoginAsync(cfgServer, cfgUsername);
                }
                catch (Exception e)
                {
                    DBG.INFO($"CDispatcher.Initialize - Exception: {e.Message}");
                    result = false;
                }
            }
            // Initialized is announced even after a failed login, so the UI can continue to its
            // login screen.
            this.IsInitialized = true;
            DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.Initialized));

            return result;
        }

        /// <summary>
        /// Downloads the user's configuration, ID list and message list, saves them in prov.new,
        /// and swaps that folder in as prov. It then applies the new files. Any error rolls back,
        /// raises OnLoginFailure and returns false.
        /// </summary>
        private async Task<bool> OnLoginSuccessHandler(object sender, CCfgLoginParams e)
        {
            DBG.INFO($"CDispatcher.OnLoginSuccess - called");
            // Flags are cleared first so that a new attempt reports only its own outcome.
            this.provFinished = false;
            this.provApplyFailed = false;
            this.provDownloadFailed = false;
            var cfgServer = e.server;
            var cfgUsername = e.username;
            try
            {
                // ファイル名リストを取得
                Dictionary<string, string> filenames = new Dictionary<string, string>
                {
                    { "appconfig_" + cfgUsername + ".cfg", "appconfig.cfg" },
                    { "iptrxidlist_" + cfgUsername + ".csv", "iptrxidlist.csv"},
                    { "iptrxmsg_" + cfgUsername + ".csv", "iptrxmsg.csv"}
                };

                // Maps each local file name to its bytes. A null value marks an optional file that
                // the server reported as not found.
                Dictionary<string, byte[]> cfgFiles = new Dictionary<string, byte[]>();

                // サーバからのファイル取得
                foreach (KeyValuePair<string, string> filename in filenames)
                {
                    // Declared outside the try so the catch can read the HTTP status of the
                    // response.
                    CCfgContent content = null;
                    try
                    {
                        content = await cfgClient.GetFileAsync(cfgServer, cfgUsername, filename.Key);

                        var bytes = content.content;
                        // Any status other than OK is an error for this file, including a 404.
                        if (content.status != HttpStatusCode.OK)
                        {
                            throw new Exception($"{filename.Key} {content.status}");
                        }
                        if (bytes == null)
                        {
                            throw new Exception(filename.Key + " is no content");
                        }
                        // A zero-length body is treated the same as a missing body.
                        if (bytes == null || bytes.Length == 0)
                        {
                            throw new Exception(filename.Key + " is no content (zero length)");
                        }
                        DBG.INFO($"CDispatcher.OnLoginSuccess - Download Success: '{filename.Key }' {bytes.Length} bytes");
                        // Stored under the local name, so "appconfig_u1.cfg" on the server becomes
                        // "appconfig.cfg" on the device.
                        cfgFiles.Add(filename.Value, bytes);
                    }
                    catch (Exception ex)
                    {
                        DBG.INFO($"CDispatcher.OnLoginSuccess - Download Error: {ex.Message}");
                        // Status is 0 when no response was received, for example when the request
                        // itself threw.
                        HttpStatusCode status = content?.status ?? 0;
                        // The configuration file is required: any error aborts the whole update.
                        // provApplyFailed is set only when the server actually answered with a
                        // status.
                        if (filename.Value == "appconfig.cfg")
                        {
                            if (status != 0)
                            {
                                provApplyFailed = true;
                            }
                            throw ex;
                        }
                        // A missing ID or message list (404) is allowed and later becomes an empty
                        // file; any other error aborts the update.
                        if (status == HttpStatusCode.NotFound)
                        {
                            cfgFiles.Add(filename.Value, null);
                        }
                        else
                        {
                            throw ex;
                        }
                    }
                    content = null;
                }
                // 作業用フォルダを確保
                if (!KFile.DirectoryExists("prov.new"))
                {
                    // Staging folder; files are written here before the prov folder is replaced.
                    KFile.CreateDirectory("prov.new");
                }

                // ファイルを保存
                foreach (var item in cfgFiles)
                {
                    // An older staged copy is deleted first so the new file starts empty.
                    string filepath = "prov.new/" + item.Key;
                    if (KFile.FileExists(filepath))
                    {
                        KFile.DeleteFile(filepath);
                    }
                    using (KFile file = new KFile())
                    {
                        // A file that cannot be created aborts the update before the live folder
                        // is touched.
                        if (!file.CreateFile(filepath))
                        {
                            throw new Exception("CDispatcher.OnLoginSuccess - CreateFile(" + filepath + ") Failed");
                        }
                        // Null entries (404) still create the file, but leave it empty.
                        if (item.Value != null)
                        {
                            file.Write(item.Value, 0, item.Value.Length);
                        }
                    }
                    DBG.INFO($"CDispatcher.OnLoginSuccess - CreateFile(" + filepath + ") Successed");
                }

                // 旧設定を削除
                OnUpdateProvisioning(true, false);

                // 現行の設定を退避し、新設定をリネーム
                KFile.MoveDirectory("prov", "prov.old");
                // Just before this, the current files are loaded without being applied, so
                // provConfig holds the old values. The live folder is then moved to prov.old and
                // the staged folder takes its name. The apply below uses isUseDiff, which keeps
                // the change lists that CheckClearDestInfo inspects.
                KFile.MoveDirectory("prov.new", "prov");

                // 新設定を適用
                if (!OnUpdateProvisioning(false, true))
                {
                    // An apply failure sets provApplyFailed, which makes the catch move prov.old
                    // back.
                    provApplyFailed = true;
                    throw new Exception("OnUpdateProvisioning(false) Failure");
                }

                // 成功
                provFinished = true;
                // The success event fires only after the files are saved and applied.
                OnLoginSuccess?.Invoke(this, e);

                return true;
            }
            catch (Exception ex)
            {
                // Every failure path ends here, so both provFinished and provDownloadFailed are
                // set whichever step failed, and IsProvisioningFailed becomes true.
                DBG.INFO($"CDispatcher.OnLoginSuccess - Exception: {ex.Message}");
                provFinished = true;
                provDownloadFailed = true;

                // 旧設定を削除
                if (KFile.DirectoryExists("prov.new"))
                {
                    // Staged files are deleted one by one before the folder itself is removed.
                    foreach (var path in KFile.GetFileNames("prov.new/*"))
                    {
                        KFile.DeleteFile(path);
                    }
                    KFile.DeleteDirectory("prov.new");
                }

                // 旧設定に戻す
                if (provApplyFailed && KFile.DirectoryExists("prov.old"))
                {
                    // prov.old is moved back only when provApplyFailed is set; a failed download
                    // leaves the live folder as it was.
                    KFile.MoveDirectory("prov.old", "prov");
                }
                OnLoginFailure?.Invoke(this, e);

                return false;
            }
        }

        /// <summary>
        /// Handles a failed login. When a token exists and a configuration file is stored locally,
        /// it applies the local files (clearing change tracking) so the device can still run. The
        /// failure is always passed on to OnLoginFailure.
        /// </summary>
        private void OnLoginFailureHandler(object sender, CCfgLoginParams e)
        {
            DBG.INFO($"CDispatcher.OnLoginFailure - called");
            if (!this.IsTokenFailed && HasValidProvisioningFiles)
            {
                // ローカル設定を適用
                if (!OnUpdateProvisioning(false, false))
                {
                    provApplyFailed = true;
                }
                else {
                    provApplyFailed = false;
                }
                // Marked finished even when the local apply failed, so AuthTokenSend can decide
                // from provApplyFailed.
                provFinished = true;
            }
            OnLoginFailure?.Invoke(this, e);
        }

        /// <summary>
        /// Loads the configuration and optional lists, then applies every setting to the
        /// dispatcher, settings store and managers, and ends by reopening the connection. With
        /// isLoadOnly it only loads and returns true. Without isUseDiff the change lists are
        /// cleared first, so destination checks see no changes.
        /// </summary>
        public bool OnUpdateProvisioning(bool isLoadOnly, bool isUseDiff)
        {
            bool result = false;
            bool isFailed = false;

            // The configuration is required; the else-if chain stops at the first file that fails
            // to load.
            if (!provConfig.Load(provCfgName, provKey))
            {
                DBG.MSG($"CDispatcher.OnUpdateProvisioning - provConfig.Load failed.\n");
                isFailed = true;
            }
            else if (KFile.FileExists(provIdListName) && !provIdList.Load(provIdListName, provKey))
            {
                DBG.MSG($"CDispatcher.OnUpdateProvisioning - provIdList.Load failed.\n");
                isFailed = true;
            }
            else if (KFile.FileExists(provMsgName) && !provMsgList.Load(provMsgName, provKey))
            {
                DBG.MSG($"CDispatcher.OnUpdateProvisioning - provMsgList.Load failed.\n");
                isFailed = true;
            }
            else if (KFile.FileExists(provStatusName) && !provStatusList.Load(provStatusName, provKey))
            {
                DBG.MSG($"CDispatcher.OnUpdateProvisioning - provStatusList.Load failed.\n");
                isFailed = true;
            }

            // Load-only returns true even when a load failed; callers use it only to fill memory
            // before a swap.
            if (isLoadOnly)
            {
                result = true;
                return result;
            }

            // A failed load returns false before any setting is changed and before Open.
            if (isFailed) {
                return result;
            }

            // Clearing the change lists means CheckClearDestInfo finds no changes and keeps the
            // current destination.
            if (!isUseDiff)
            {
                provConfig.ClearChangedValues();
                provIdList.ClearChangedIds();
            }
            provConfig.TrackingStart();

            var set = App.Settings;

            set.Set(CSettings.Name.src_id, provConfig.GetStr(CProvConfig.Name.uid), false);
            set.Set(CSettings.Name.dest_ip, provConfig.GetStr(CProvConfig.Name.serv_ipaddr_01), false);
            set.Set(CSettings.Name.src_port, provConfig.GetStr(CProvConfig.Name.serv_port), false);

            myName = provConfig.GetStr(CProvConfig.Name.name);

            // Times are given in seconds and converted to ms. The retry count is passed plus one,
            // so reg_retry_cnt 2 becomes 3.
            registManager.Setup(
                provConfig.GetInt32(CProvConfig.Name.reg_time) * 1000,
                provConfig.GetInt32(CProvConfig.Name.reg_retry_time) * 1000,
                provConfig.GetInt32(CProvConfig.Name.reg_retry_cnt) + 1,
                provConfig.GetInt32(CProvConfig.Name.expire_time) * 1000);

            // TOT limit and penalty are in seconds and converted to ms.
            totManager.Setup(
                provConfig.GetInt32(CProvConfig.Name.tot) * 1000,
                provConfig.GetInt32(CProvConfig.Name.penalty) * 1000);

            // ParseEx falls back to the given default when the text does not parse, so a missing
            // tot_tone counts as tone1.
            isTotToneEnable = (KEnum.ParseEx<CProvConfig.Tone>(provConfig.GetStr(CProvConfig.Name.tot_tone), CProvConfig.Tone.tone1) == CProvConfig.Tone.tone1);
            isTotTel = (KEnum.ParseEx<CProvConfig.OffOn>(provConfig.GetStr(CProvConfig.Name.tot_tel), CProvConfig.OffOn.on) == CProvConfig.OffOn.on);

            sessionManager.Setup(provConfig);

            // For example, data_retry_cnt 2 makes MessageSend enqueue 3 copies.
            messageSendCount = provConfig.GetInt32(CProvConfig.Name.data_retry_cnt) + 1;
            destLcd = KEnum.ParseEx<CProvConfig.LcdDestMode>(provConfig.GetStr(CProvConfig.Name.lcd_dest_mode), CProvConfig.LcdDestMode.none);
            isDispAllCall = (KEnum.ParseEx<CProvConfig.OffOn>(provConfig.GetStr(CProvConfig.Name.all_call_disp), CProvConfig.OffOn.off) == CProvConfig.OffOn.on);
            idListSel = (KEnum.ParseEx<CProvConfig.OffOn>(provConfig.GetStr(CProvConfig.Name.sel), CProvConfig.OffOn.off) == CProvConfig.OffOn.on);
            idListTop = provConfig.GetInt32(CProvConfig.Name.id_list_top);
            // DefIdType is cast to CallTypes by numeric value, so the two enums must have matching
            // values.
            defCallType = (CCallInfo.CallTypes)KEnum.ParseEx<CProvConfig.DefIdType>(provConfig.GetStr(CProvConfig.Name.def_id_type), CProvConfig.DefIdType.all);
            defDstID = (ushort)provConfig.GetInt32(CProvConfig.Name.def_id);

            standbyCall = (KEnum.ParseEx<CProvConfig.OffOn>(provConfig.GetStr(CProvConfig.Name.standby_call), CProvConfig.OffOn.on) == CProvConfig.OffOn.on);

            // Jitter in ms is divided by the 40 ms block size. For example, 100 becomes 2 blocks
            // with a limit of 22; any value under 40 becomes 0 and is raised to 1 block with a
            // limit of 101.
            speakerBufferingCount = provConfig.GetInt32(CProvConfig.Name.jitter_size) / hrTimerInterval;
            DBG.MSG("##### speakerBufferingCount={0}\n", speakerBufferingCount);
            if (speakerBufferingCount == 0) {
                speakerBufferingCount = 1;
                speakerBufferingLimit = speakerBufferingCount + 100;
            }
            else {
                speakerBufferingLimit = speakerBufferingCount + 20;
            }

            isTxInhibit = (KEnum.ParseEx<CProvConfig.OffOn>(provConfig.GetStr(CProvConfig.Name.tx_inhibit), CProvConfig.OffOn.off) == CProvConfig.OffOn.on);

            gpsNotice = provConfig.GetInt32(CProvConfig.Name.gps_notice);
            gpsSendInterval = provConfig.GetInt32(CProvConfig.Name.gps_interval);

            isSendTac = (KEnum.ParseEx<CProvConfig.OffOn>(provConfig.GetStr(CProvConfig.Name.tac), CProvConfig.OffOn.off) == CProvConfig.OffOn.on);

            prioCall = (KEnum.ParseEx<CProvConfig.OffOn>(provConfig.GetStr(CProvConfig.Name.pri_call), CProvConfig.OffOn.off) == CProvConfig.OffOn.on);

            // Re-applies the manual destination with its own values, so Prio takes the newly read
            // pri_call and destCurrentCallInfo follows.
            SetDestManualCallInfo(GetDestManualCallInfo().CallType, GetDestManualCallInfo().SrcID, GetDestManualCallInfo().DstID, GetDestManualCallInfo().TelNumber);

            // Order matters: the talkgroup is decided first, because CheckDefaultDest reads it.
            // The result is then saved to settings and passed through SetTalkgroup.
            CheckInitTalkgroup();
            CheckDefaultDest();

            App.Settings.Set(CSettings.Name.talkgroup, talkgroup.ToString(), false);
            // SetTalkgroup also resets registration, so the server is registered again with the
            // new talkgroup.
            SetTalkgroup(talkgroup);

            // Clear voice recorder history
            if (KEnum.ParseEx<CProvConfig.OffOn>(provConfig.GetStr(CProvConfig.Name.disp_rec), CProvConfig.OffOn.on) != CProvConfig.OffOn.on) {
                voiceRecorder.RecordClear();
            }

            OnEventUpdateProvisioning?.Invoke(this, provConfig);

            provConfig.TrackingDump();
            result = true;

            // Connects to serv_ipaddr_01 using serv_port for both the local and the remote port
            // with no local address. Open closes any existing connection first.
            Open(null, provConfig.GetInt32(CProvConfig.Name.serv_port), provConfig.GetStr(CProvConfig.Name.serv_ipaddr_01), provConfig.GetInt32(CProvConfig.Name.serv_port));

            return result;
        }

        /// <summary>
        /// Clears the provisioning objects in memory, then deletes each provisioning file that
        /// exists. Settings and histories are left unchanged.
        /// </summary>
        public void DeleteProvDatas()
        {
            provConfig.Initialize();
            provIdList.Initialize();
            provMsgList.Initialize();
            provStatusList.Initialize();

            if (KFile.FileExists(provCfgName))
            {
                KFile.DeleteFile(provCfgName);
            }
            if (KFile.FileExists(provIdListName))
            {
                KFile.DeleteFile(provIdListName);
            }
            if (KFile.FileExists(provMsgName))
            {
                KFile.DeleteFile(provMsgName);
            }
            if (KFile.FileExists(provStatusName))
            {
                KFile.DeleteFile(provStatusName);
            }
        }

        /// <summary>登録イベント受信</summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnRegistEventHandler(object sender, CRegistManager.Event e)
        {
            // Converts registration manager events into dispatcher events; unknown values are only
            // logged.
            switch (e)
            {
                case CRegistManager.Event.RegistOk:
                    DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.RegistOK));
                    break;
                case CRegistManager.Event.RegistError:
                    DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.RegistError));
                    break;
                case CRegistManager.Event.AuthOk:
                    DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.AuthOK));
                    break;
                case CRegistManager.Event.AuthError:
                    DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.AuthError));
                    break;
                default:
                    DBG.MSG("OnRegistEventHandler - {0} not supported\n", e);
                    break;
            }
        }

        /// <summary>
        /// Chooses the default and manual destinations after provisioning. The order of checks is:
        /// standby off, no relevant change, a provisioned default talkgroup, select mode from the
        /// ID list, and finally the def_id_type/def_id pair. All branches use the current SrcID.
        /// </summary>
        private void CheckDefaultDest()
        {
            int id = 0;
            CCallInfo.CallTypes callType = CCallInfo.CallTypes.All;
            string telNumber = null;
            CProvIdListItemList idList;
            string temp;

            /* standby_call off */
            if (!standbyCall)
            {
                // With standby calls off, both destinations become None with ID 0.
                SetDestDefaultCallInfo(CCallInfo.CallTypes.None, GetDestCurrentCallInfo().SrcID, 0, null);
                SetDestManualCallInfo(CCallInfo.CallTypes.None, GetDestCurrentCallInfo().SrcID, 0, null);
                return;
            }

            // When no destination-related setting or ID changed, the existing destination is kept.
            if (!CheckClearDestInfo())
            {
                DBG.MSG("CheckDefaultDest2\n");
                return;
            }

            /* talkgroup is idList */
            ushort defIDListTalkgrp = (ushort)provConfig.GetInt32(CProvConfig.Name.def_id_list_talkgrp);
            // A talkgroup already chosen by CheckInitTalkgroup, with a default talkgroup
            // provisioned, makes a group call to it the destination.
            if (talkgroup > 0 && defIDListTalkgrp != 0)
            {
                DBG.MSG("CheckDefaultDest3\n");
                SetDestDefaultCallInfo(CCallInfo.CallTypes.Group, GetDestCurrentCallInfo().SrcID, this.talkgroup, null);
                SetDestManualCallInfo(CCallInfo.CallTypes.Group, GetDestCurrentCallInfo().SrcID, this.talkgroup, null);
                return;
            }
            // Otherwise the talkgroup is cleared; an ID list entry flagged as a talkgroup below
            // may set it again.
            talkgroup = 0;

            /* select mode on */
            if (idListSel)
            {
                // Call idList nothing
                if (provIdList.GetItemCount() == 0 && !isDispAllCall)
                {
                    SetDestDefaultCallInfo(CCallInfo.CallTypes.None, GetDestCurrentCallInfo().SrcID, 0, null);
                    SetDestManualCallInfo(CCallInfo.CallTypes.None, GetDestCurrentCallInfo().SrcID, 0, null);
                    return;
                }

                // idListTop 0 selects All Call when it is displayed; otherwise the destination
                // becomes None.
                if (idListTop == 0)
                {
                    // Call idList nothing(Disp AllCall)
                    if (!isDispAllCall)
                    {
                        SetDestDefaultCallInfo(CCallInfo.CallTypes.None, GetDestCurrentCallInfo().SrcID, 0, null);
                        SetDestManualCallInfo(CCallInfo.CallTypes.None, GetDestCurrentCallInfo().SrcID, 0, null);
                        return;
                    }

                    // All Call
                    callType = CCallInfo.CallTypes.All;
                    id = 0;
                }
                // Call idList first && DefaultID != self
                else
                {
                    // The entry at idListTop is used unless it is an individual call to this
                    // device's own uid.
                    CProvIdListItem item  = null;
                    int temp2;
                    bool isCreate = false;
                    provIdList.GetItemFromIndex(idListTop, out item);
                    if (item != null)
                    {
                        ushort my_id = (ushort)provConfig.GetInt32(CProvConfig.Name.uid);
                        item.Get(CProvIdListItem.Item.ID, out id);
                        item.Get(CProvIdListItem.Item.CallType, out temp2);
                        callType = (CCallInfo.CallTypes)temp2;
                        if (!(callType == CCallInfo.CallTypes.Individual && id == my_id))
                        {
                            item.Get(CProvIdListItem.Item.Talkgroup, out temp2);
                            if (temp2 == 1)
                            {
                                // A Talkgroup column value of 1 makes that entry's ID the
                                // talkgroup.
                                talkgroup = (ushort)id;
                            }

                            if (callType == CCallInfo.CallTypes.Tel)
                            {
                                // For Tel entries the ID column is read again as text, giving the
                                // telephone number.
                                item.Get(CProvIdListItem.Item.ID, out telNumber);
                            }
                            isCreate = true;
                        }
                    }

                    // Call idlist search
                    if (!isCreate)
                    {
                        // Call idList nothing(Disp All)
                        int i = 0;
                        // When the top entry cannot be used, All Call is preferred if it is
                        // displayed; otherwise the list is scanned.
                        if (isDispAllCall)
                        {
                            // All Call
                            callType = CCallInfo.CallTypes.All;
                            id = 0;
                        }
                        else
                        {
                            // The scan begins at index 1 and stops at the first entry that is not
                            // an individual call to this device's own uid.
                            i = 1;
                            for (; i < provIdList.GetItemCount(); i++)
                            {
                                provIdList.GetItemFromIndex(i, out item);
                                if (item != null)
                                {
                                    ushort my_id = (ushort)provConfig.GetInt32(CProvConfig.Name.uid);
                                    item.Get(CProvIdListItem.Item.ID, out id);
                                    item.Get(CProvIdListItem.Item.CallType, out temp2);
                                    callType = (CCallInfo.CallTypes)temp2;
                                    if (!(callType == CCallInfo.CallTypes.Individual && id == my_id))
                                    {
                                        item.Get(CProvIdListItem.Item.Talkgroup, out temp2);

                                        if (temp2 == 1)
                                        {
                                            talkgroup = (ushort)id;
                                        }
                                        if (callType == CCallInfo.CallTypes.Tel)
                                        {
                                            item.Get(CProvIdListItem.Item.ID, out telNumber);
                                        }

                                        break;
                                    }
                                }
                            }
                            // Not changed
                            if (i == provIdList.GetItemCount())
                            {
                                SetDestDefaultCallInfo(CCallInfo.CallTypes.None, GetDestCurrentCallInfo().SrcID, 0, null);
                                SetDestManualCallInfo(CCallInfo.CallTypes.None, GetDestCurrentCallInfo().SrcID, 0, null);
                                return;
                            }
                        }
                    }
                    // All Call always uses destination ID 0, whatever the entry held.
                    if (callType == CCallInfo.CallTypes.All)
                    {
                        id = 0;
                    }
                }

                SetDestDefaultCallInfo(callType, GetDestCurrentCallInfo().SrcID, (ushort)id, telNumber);
                SetDestManualCallInfo(callType, GetDestCurrentCallInfo().SrcID, (ushort)id, telNumber);
            }
            // select mode off
            else
            {
                // Outside select mode, the provisioned default type and ID are used directly.
                callType = defCallType;
                id = defDstID;

                // idList guard
                if (callType == CCallInfo.CallTypes.Group)
                {
                    provIdList.GetIdList(CCallInfo.CallTypes.Group, true, out idList);
                    // A group ID becomes the talkgroup only if it appears in the group list that
                    // has talkgroup entries.
                    if (idList != null && idList.Get(id.ToString(), CProvIdListItem.Item.Name, out temp))
                    {
                        talkgroup = (ushort)id;
                    }
                }

                SetDestDefaultCallInfo(callType, GetDestCurrentCallInfo().SrcID, (ushort)id, null);
                SetDestManualCallInfo(callType, GetDestCurrentCallInfo().SrcID, (ushort)id, null);
            }
        }

        // CheckInitTalkgroup
        // In      : defCallType, defDstID, idListSel, idListTop, talkgroup
        // In/Out  : talkgroup
        // Description : CheckInitTalkgroup
        private void CheckInitTalkgroup()
        {
            ushort next_talkgrp = 0;
            CProvIdListItem item;
            CProvIdListItemList idList;
            string temp;
            // callType is reused below, first for the entry's call type and then for its Talkgroup
            // flag.
            int id = 0, callType;

            // idListで運用する場合
            if (idListSel)
            {
                // check default idList
                ushort defIDListTalkgrp = (ushort)provConfig.GetInt32(CProvConfig.Name.def_id_list_talkgrp);
                // def_id_list_talkgrp is used as an index into the ID list. The entry becomes the
                // talkgroup, and the group destination, only if it is a Group entry with Talkgroup
                // set to 1.
                if (defIDListTalkgrp != 0 && provIdList.GetItemFromIndex(defIDListTalkgrp, out item))
                {
                    item.Get(CProvIdListItem.Item.ID, out id);
                    item.Get(CProvIdListItem.Item.CallType, out callType);
                    int tmpCallType = callType;
                    item.Get(CProvIdListItem.Item.Talkgroup, out callType);
                    if (tmpCallType == (int)CCallInfo.CallTypes.Group && callType == 1)
                    {
                        next_talkgrp = (ushort)id;
                        SetDestDefaultCallInfo(CCallInfo.CallTypes.Group, GetDestCurrentCallInfo().SrcID, next_talkgrp, null);
                        SetDestManualCallInfo(CCallInfo.CallTypes.Group, GetDestCurrentCallInfo().SrcID, next_talkgrp, null);
                    }
                }

                // When no clearing is needed, the method returns before the final assignment, so
                // talkgroup keeps its current value.
                if (!CheckClearTalkgroup())
                {
                    return;
                }

                // check cur talkgroup
                if (next_talkgrp == 0)
                {
                    next_talkgrp = talkgroup;
                    provIdList.GetIdList(CCallInfo.CallTypes.Group, true, out idList);
                    if (idList == null || !idList.Get(next_talkgrp.ToString(), CProvIdListItem.Item.Name, out temp)) {
                        next_talkgrp = 0;
                    }
                }

                // Reads the entry at idListTop; its ID is written to talkgroup only when the
                // Talkgroup column is 1. callType is overwritten by the flag and only the flag is
                // tested.
                if (next_talkgrp == 0 && provIdList.GetItemFromIndex(idListTop, out item))
                {
                    item.Get(CProvIdListItem.Item.ID, out id);
                    item.Get(CProvIdListItem.Item.CallType, out callType);
                    item.Get(CProvIdListItem.Item.Talkgroup, out callType);
                    if (callType == 1)
                    {
                        talkgroup = (ushort)id;
                    }
                }
            }

            // The final value comes from next_talkgrp: nonzero sets talkgroup and 0 clears it.
            // Outside select mode this branch always runs with 0.
            if ( next_talkgrp > 0)
            {
                talkgroup = next_talkgrp;
            }
            else
            {
                talkgroup = 0;
            }
            DBG.MSG("CheckInitTalkgroup: next={0}\n", talkgroup);
        }

        /// <summary>
        /// Returns true when the provisioned default talkgroup differs from the current one, or
        /// when the current talkgroup is not in the group talkgroup list. For example, a current
        /// value of 0 with a default of 5 returns true.
        /// </summary>
        private bool CheckClearTalkgroup()
        {
            bool clear = false;

            if (provConfig.GetInt32(CProvConfig.Name.def_id_list_talkgrp) != talkgroup)
            {
                clear = true;
            }

            provIdList.GetIdList(CCallInfo.CallTypes.Group, true, out var idList);
            if (!idList.Get(talkgroup.ToString(), CProvIdListItem.Item.ID, out string _))
            {
                clear = true;
            }

            return clear;
        }

        // CheckClearDestInfo
        // In      : IN Provisioning files (changed value)
        // In      : IN IdList files (changed ids)
        // return  : DEST設定のデフォルト値が変更するか
        private bool CheckClearDestInfo()
        {
            // Returns true as soon as one of the destination-related configuration keys appears
            // among the changed values.
            bool needChangeDest = false;
            var check = provConfig.GetChangedValues();
            foreach (KeyValuePair<CProvConfig.Name, CProvConfigItem> entry in check)
            {
                if (entry.Key == CProvConfig.Name.def_id_list_talkgrp)
                {
                    needChangeDest = true;
                    break;
                }
                if (entry.Key == CProvConfig.Name.lcd_dest_mode)
                {
                    needChangeDest = true;
                    break;
                }
                if (entry.Key == CProvConfig.Name.tx_inhibit)
                {
                    needChangeDest = true;
                    break;
                }
                if (entry.Key == CProvConfig.Name.standby_call)
                {
                    needChangeDest = true;
                    break;
                }
                if (entry.Key == CProvConfig.Name.sel)
                {
                    needChangeDest = true;
                    break;
                }
                if (entry.Key == CProvConfig.Name.def_id)
                {
                    needChangeDest = true;
                    break;
                }
                if (entry.Key == CProvConfig.Name.def_id_type)
                {
                    needChangeDest = true;
                    break;
                }
                if (entry.Key == CProvConfig.Name.id_list_top)
                {
                    needChangeDest = true;
                    break;
                }
                if (entry.Key == CProvConfig.Name.all_call_disp)
                {
                    needChangeDest = true;
                    break;
                }
            }

            if (!needChangeDest)
            {
                // Any added, removed or changed ID list entry also forces the destination to be
                // chosen again.
                if (this.GetProvIdList().GetChangedIds().Count > 0)
                {
                    needChangeDest = true;
                }
            }
            DBG.MSG("CheckClearDestInfo - needChangeDest={0}\n", needChangeDest);

            return needChangeDest;
        }

        /// <summary>通信開始。完了時イベント通知OK</summary>
        /// <param name="srcIp"></param>
        /// <param name="srcPort"></param>
        /// <param name="destIp"></param>
        /// <param name="destPort"></param>
        /// <returns></returns>
        public DpResult Open(string srcIp, int srcPort, string destIp, int destPort)
        {
            DBG.MSG("CDispatcher.Open\n");

            DpResult result = DpResult.Ok;

            Close();

            // With an unapplied configuration it returns Ok without starting anything, so the
            // dispatcher stays closed.
            if (provApplyFailed)
            {
                DBG.MSG("CDispatcher.Open - provApplyFailed\n");
                return result;
            }

            // Must be reset before the tasks start; otherwise their first WaitAny would see the
            // stop signal and exit at once.
            this.taskStopEvent.Reset();
            this.registManager.Reset();
            // Set before the tasks start because each task loop tests isRunning on entry.
            this.isRunning = true;

            // Each handler added here is removed in Close, which ran above, so there is only one
            // subscription per timer.
            hrTimer.OnTimer += OnHrIntervalTimer;
            this.hrTimer.Start(this.hrTimerInterval, "OnHrIntervalTimer");

            timer100ms.OnTimer += On100msIntervalTimer;
            this.timer100ms.Start(this.timer100msInterval, "On100msIntervalTimer");

            timer1sec.OnTimer += On1secIntervalTimer;
            this.timer1sec.Start(this.timer1secInterval, "On1secIntervalTimer");

            beepRepeattimer.OnTimer += OnBeepRepeatTimer;
            this.beepRepeattimer.Start(this.beepRepeatTimerInterval, "OnBeepRepeatTimer");

            /* TOTのstart */
            totManager.OnNotify += OnTotNotify;
            totManager.Start();

            this.sessionManager.OnEvent += OnSessionManagerEventHandler;
            this.sessionManager.Start();

            this.packetSendTaskToken = new CancellationTokenSource();
            // The token passed to Task.Run only stops a task that has not started yet; running
            // loops end through taskStopEvent and isRunning.
            packetSendTask = Task.Run(() => this.PacketSendTask(), this.packetSendTaskToken.Token); //running at a thread separate from the main application one

            this.packetRecvTaskToken = new CancellationTokenSource();
            packetRecvTask = Task.Run(() => this.PacketReceiveTask(), this.packetRecvTaskToken.Token);

            this.micTaskToken = new CancellationTokenSource();
            this.micTask = Task.Run(() => this.MicInputTask(), this.micTaskToken.Token);

            this.speakerTaskToken = new CancellationTokenSource();
            this.speakerTask = Task.Run(() => this.SpeakerOutputTask(), this.speakerTaskToken.Token);

            this.gpsTaskToken = new System.Threading.CancellationTokenSource();
            gpsTask = Task.Run(()=>this.gpsGetTask(), gpsTaskToken.Token);

            this.gpsSendTimer.OnTimer += OnGpsSendTimer;
            this.gpsSendTimer.Start(this.gpsSendTimerInterval, "OnGpsSendTimer");

            // If the socket cannot open, the result is SocketError and Close undoes every timer
            // and task started above.
            if (!this.NetworkStart(srcIp, srcPort, destIp, destPort))
            {
                result = DpResult.SocketError;
            }
            else
            {
                // Random.Next(1, 65535) gives a starting sequence number from 1 to 65534.
                this.voiceSeqNum = (ushort)this.rand.Next(1, 65535);

                DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.DispatcherStart));

                result = DpResult.Ok;
            }

            if (result != DpResult.Ok)
            {
                this.Close();
            }

            // The guard that stops ReprovTask from running twice is cleared here, once a
            // connection attempt has finished.
            isReprovRunning = false;

            return result;
        }

        /// <summary>
        /// Runs at lowest priority while its token is not cancelled. Once a second, if isGpsGet
        /// allows it, it asks the locator for a position with an update interval of half
        /// gpsSendInterval, at least 1 second. For example, 120 gives 60 and 1 gives 0, which
        /// becomes 1. Errors are logged and the loop continues.
        /// </summary>
        private async void gpsGetTask()
        {
            DBG.MSG("gpsGetTask - start(id={0})\n", Thread.CurrentThread.ManagedThreadId);
            Thread.CurrentThread.Priority = ThreadPriority.Lowest;

            while (this.gpsTaskToken != null && !this.gpsTaskToken.Token.IsCancellationRequested)
            {
                if (isGpsGet())
                {
                    try
                    {
                        int interval = this.gpsSendInterval / 2;
                        if (interval < gpsIntervalTime / 1000)
                        {
                            interval = gpsIntervalTime / 1000;
                        }
                        this.gpsNmeaString = await gps.getLocator(0, 30, interval, gpsTaskToken.Token);
                    } catch (Exception ex) {
                        DBG.MSG("CDispatcher.gpsGetTask(id={0}) - Exception: {1}\n", Thread.CurrentThread.ManagedThreadId, ex.Message);
                    }
                 }
                // Fixed pause of gpsIntervalTime between polls, whether or not a position was
                // requested.
                Thread.Sleep(this.gpsIntervalTime);
            }
            DBG.MSG("gpsGetTask - end(id={0})\n", Thread.CurrentThread.ManagedThreadId);
        }

   
        /// <summary>通信終了。完了時イベント通知OK</summary>
        /// <returns></returns>
        public DpResult Close()
        {
            DBG.MSG("CDispatcher.Close\n");

            DpResult result = DpResult.Ok;

            sessionManager.Stop();
            sessionManager.OnEvent -= OnSessionManagerEventHandler;

            // Set before the tasks are cancelled, so each task blocked in WaitAny wakes and exits
            // its loop.
            this.taskStopEvent.Set();

            this.isRunning = false;

            this.NetworkStop();

            DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.DispatcherStop));


            /*hrTimer開放*/
            hrTimer.OnTimer -= OnHrIntervalTimer;
            this.hrTimer.Stop();

            /*timer100ms開放*/
            timer100ms.OnTimer -= On100msIntervalTimer;
            this.timer100ms.Stop();

            /*timer1sec開放*/
            timer1sec.OnTimer -= On1secIntervalTimer;
            this.timer1sec.Stop();

            /*beepRepeatTimer開放*/
            beepRepeattimer.OnTimer -= OnBeepRepeatTimer;
            this.beepRepeattimer.Stop();

            /*gpsSendTimer開放*/
            gpsSendTimer.OnTimer -= OnGpsSendTimer;
            this.gpsSendTimer.Stop();

            /* TOT */
            totManager.OnNotify -= OnTotNotify;
            totManager.Stop();

            /* Voice Recorder */
            voiceRecorder.RecordStop();

            /*タスク開放*/
            CancelAndWaitTask(ref this.packetSendTaskToken, ref this.packetSendTask);
            CancelAndWaitTask(ref this.packetRecvTaskToken, ref this.packetRecvTask);
            CancelAndWaitTask(ref this.speakerTaskToken, ref this.speakerTask);
            CancelAndWaitTask(ref this.micTaskToken, ref this.micTask);
            CancelAndWaitTask(ref this.gpsTaskToken, ref this.gpsTask);

            /*リストの開放*/
            lock (this.speakerOutputQueueLock)
            {
                while (this.speakerOutputQueue.Count > 0)
                {
                    this.speakerOutputQueue.Dequeue();
                }
            }

            lock (this.beepOutputQueueLock)
            {
                while (this.beepOutputQueue.Count > 0)
                {
                    this.beepOutputQueue.Dequeue();
                }
            }

            /*リストの開放*/
            lock (this.micInputQueueLock)
            {
                while (this.micInputQueue.Count > 0)
                {
                    this.micInputQueue.Dequeue();
                }
            }
            // Dropping the partial block keeps old microphone bytes from being joined to the first
            // callback after a restart.
            micTmpBuffer = null;

            lock (this.voicePacketQueueLock)
            {
                while (this.voicePacketQueue.Count > 0)
                {
                    this.voicePacketQueue.Dequeue();
                }
            }

            lock (this.dataPacketQueueLock)
            {
                while (this.dataPacketQueue.Count > 0)
                {
                    this.dataPacketQueue.Dequeue();
                }
            }

            lock (this.sendPacketQueueLock)
            {
                while (this.sendPacketQueue.Count > 0)
                {
                    this.sendPacketQueue.Dequeue();
                }
            }

            lock (this.recvPacketQueueLock)
            {
                while (this.recvPacketQueue.Count > 0)
                {
                    this.recvPacketQueue.Dequeue();
                }
            }

            lock (this.remineRecvPacketQueueLock)
            {
                while (this.remineRecvPacketQueue.Count > 0)
                {
                    this.remineRecvPacketQueue.Dequeue();
                }
            }

            return result;
        }

        /// <summary>
        /// Switches the Bluetooth route. It then starts a 1000 ms mute window and drops queued
        /// speaker audio, so no old audio plays on the new route.
        /// </summary>
        public void EnableBluetoothHeadset(bool sw)
        {
            try
            {
                IVoicePlayerService voicePlayerService = DependencyService.Get<IVoicePlayerService>();
                voicePlayerService.EnableBluetoothHeadset(sw);
            }
            catch (Exception e)
            {
                DBG.MSG($"{e.Message}\n");
            }
            muteStartTime = this.timerSw.ElapsedMilliseconds;
            lock (this.speakerOutputQueueLock)
            {
                this.speakerOutputQueue.Clear();
            }
        }



        /// <summary>
        /// Looks up a display name for a destination. All returns a fixed text. Group and
        /// Individual look up the ID text in the matching list, and Tel looks up the number. Other
        /// types, or a list that cannot be obtained, return null.
        /// </summary>
        public string GetDestName(CCallInfo.CallTypes callType, bool isTGroup, ushort dstID, string telNumber)
        {
            string destName = null;
            CProvIdListItemList idList;
            switch (callType)
            {
                case CCallInfo.CallTypes.All:
                    destName = "TODO: All Call";
                    break;
                case CCallInfo.CallTypes.Group:
                case CCallInfo.CallTypes.Individual:
                    if (GetProvIdList().GetIdList(callType, isTGroup, out idList))
                    {
                        if (!idList.Get(dstID.ToString(), CProvIdListItem.Item.Name, out destName))
                        {
                            destName = $"TODO: {callType.ToString()}, {dstID.ToString()} not found.";
                        }
                    }
                    break;
                case CCallInfo.CallTypes.Tel:
                    if (GetProvIdList().GetIdList(callType, false, out idList))
                    {
                        if (!idList.Get(telNumber, CProvIdListItem.Item.Name, out destName))
                        {
                            destName = $"TODO: {callType.ToString()}, {telNumber} not found.";
                        }
                    }
                    break;
                default:
                    break;
            }
            return destName;
        }

        /// <summary>
        /// Returns the name of a talkgroup from the group talkgroup list, or null when it is
        /// absent.
        /// </summary>
        public string GetTalkgroupName(ushort dstID)
        {
            string destName = null;
            CProvIdListItemList idList;
            if (GetProvIdList().GetIdList(CCallInfo.CallTypes.Group, true, out idList))
            {
                if (!idList.Get(dstID.ToString(), CProvIdListItem.Item.Name, out destName))
                {
                    destName = null;
                }
            }
            return destName;
        }

        /// <summary>送信先情報を設定する。</summary>
        /// <param name="CallType"></param>
        /// <param name="srcID"></param>
        /// <param name="dstID"></param>
        /// <param name="telNumber"></param>
        public void SetDestManualCallInfo(CCallInfo.CallTypes CallType, ushort srcID, ushort dstID, string telNumber)
        {
            this.destManualCallInfo.CallType = CallType;
            this.destManualCallInfo.SrcID = srcID;
            this.destManualCallInfo.DstID = dstID;
            this.destManualCallInfo.TelNumber = telNumber;
            this.destManualCallInfo.TalkGroup = this.talkgroup;
            this.destManualCallInfo.Prio = prioCall;
            // set currnet dest
            this.destCurrentCallInfo.SrcID = srcID;
            SetDestCurrentCallInfo(CallType, dstID, telNumber, prioCall);
        }

        /// <summary>送信先情報を設定する。</summary>
        /// <param name="CallType"></param>
        /// <param name="srcID"></param>
        /// <param name="dstID"></param>
        /// <param name="telNumber"></param>
        public void SetDestDefaultCallInfo(CCallInfo.CallTypes CallType, ushort srcID, ushort dstID, string telNumber)
        {
            this.destDefaultCallInfo.CallType = CallType;
            this.destDefaultCallInfo.SrcID = srcID;
            this.destDefaultCallInfo.DstID = dstID;
            this.destDefaultCallInfo.TelNumber = telNumber;
            SetSettingDest(CallType, dstID, telNumber);
        }
        /// <summary>
        /// Saves the call type with the third argument true and the ID and number with false.
        /// </summary>
        public void SetSettingDest(CCallInfo.CallTypes CallType, ushort dstID, string telNumber)
        {
            var settings = App.Settings;
            settings.Set(CSettings.Name.call_type, CallType.ToString(), true);
            settings.Set(CSettings.Name.dst_id, dstID.ToString(), false);
            settings.Set(CSettings.Name.telnumber, telNumber, false);
        }

        /// <summary>送信先情報を設定する。</summary>
        /// <param name="CallType"></param>
        /// <param name="dstID"></param>
        /// <param name="telNumber"></param>
        /// <param name="prio"></param>
        public void SetDestCurrentCallInfo(CCallInfo.CallTypes CallType, ushort dstID, string telNumber, bool prio)
        {
            this.destCurrentCallInfo.CallType = CallType;
            this.destCurrentCallInfo.DstID = dstID;
            this.destCurrentCallInfo.TelNumber = telNumber;
            this.destCurrentCallInfo.Prio = prio;
            this.destCurrentCallInfo.TalkGroup = this.talkgroup;
        }

        /// <summary>
        /// Passes the talkgroup to the session manager and to the manual, send and default
        /// destinations. A group call being received is ended, and registration is reset so the
        /// server learns the change.
        /// </summary>
        public void SetTalkgroup(ushort new_talkgrpID)
        {
            DBG.MSG("Change Talkgroup: {0}=>{1}\n", this.talkgroup, new_talkgrpID);
            this.talkgroup = new_talkgrpID;
            this.sessionManager.SetTalkgroup(new_talkgrpID);
            this.destManualCallInfo.TalkGroup = talkgroup;
            this.destSendCallInfo.TalkGroup = talkgroup;
            this.destDefaultCallInfo.TalkGroup = talkgroup;

            if (this.sessionManager.GetRecvCallInfo().CallType == CCallInfo.CallTypes.Group)
            {
                DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.TalkbackEnd));

                this.sessionManager.setFlags_TalkbackForeceEnd();
            }

            this.registManager.Reset();
        }

        public ushort GetTalkgroup()
        {
            return this.talkgroup;
        }

        /// <summary>
        /// Handlers are attached only after a successful Open; NetworkStop removes them.
        /// </summary>
        private bool NetworkStart(string srcIp, int srcPort, string destIp, int destPort)
        {
            bool result = false;

            if (this.networkSocket.Open(srcIp, srcPort, destIp, destPort))
            {
                this.networkSocket.OnReceive += OnPacketReceive;
                this.networkSocket.connectHandler += OnConnect;
                this.networkSocket.disconnectHandler += OnDisconnect;

                result = true;
            }
            return result;
        }

        /// <summary>
        /// Returns true on every call, after closing the socket and detaching its handlers.
        /// </summary>
        public bool NetworkStop()
        {
            bool result = false;

            this.networkSocket.Close();

            this.networkSocket.OnReceive -= OnPacketReceive;
            this.networkSocket.connectHandler -= OnConnect;
            this.networkSocket.disconnectHandler -= OnDisconnect;

            result = true;

            return result;
        }

        private void OnConnect(object sender, EventArgs e)
        {
            this.DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.NetworkConnect));
        }

        /// <summary>
        /// Marks the device as unauthorized and resets registration. It raises RegistError,
        /// AuthError and NetworkDisconnect in that order, then stops the microphone, which also
        /// releases PTT.
        /// </summary>
        private void OnDisconnect(object sender, EventArgs e)
        {
            this.registManager.SetAuthorized(false);
            this.registManager.Reset();
            this.DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.RegistError));
            this.DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.AuthError));
            this.DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.NetworkDisconnect));
            MicCaptureStop();
        }

        /// <summary>
        /// Copies the buffer before queueing it, so the queued array does not depend on the
        /// caller's buffer.
        /// </summary>
        private void OnPacketReceive(object sender, byte[] bytes)
        {
            /*後段でパースを行い、中身を解析する。*/
            var recvBytes = new byte[bytes.Length];
            Buffer.BlockCopy(bytes, 0, recvBytes, 0, bytes.Length);
            lock (this.recvPacketQueueLock)
            {
                this.recvPacketQueue.Enqueue(recvBytes);
            }
            // One signal is enough for any number of queued buffers, because the task drains the
            // whole queue.
            packetRecvTaskEvent.Set();
        }

        /// <summary>
        /// Starts a transmission to destCallinfo. It resets the pending TAC response, sets the
        /// session send call, starts TOT, adjusts routing and plays the PTT tone. It then starts
        /// capture if needed, raises PttPush and optionally sends GPS and a TAC request. It returns
        /// false only when capture cannot start; by then the session send call and TOT are already
        /// set.
        /// </summary>
        public bool SendVoiceStart(CCallInfo destCallinfo)
        {
            bool result = false;

            int delay = 0;
            GetTacRespCallInfo().TacResp = CCallInfo.RespInfos.None;
            this.sessionManager.SetSendCallInfo(destCallinfo);
            this.sessionManager.GetSendCallInfo().CopyTo(GetDestCurrentCallInfo());
            this.sessionManager.SetSendClearDown(false);

            totManager.PttOn();

            // In auto mode a routing change delays the PTT tone by outputDelay. For example, 200
            // ms adds 5 silent blocks before the tone.
            if (this.UpdateModeCommunication())
            {
                EnableSpeakerphone(this.isSpeakerphone, this.outputMode);
                if (this.outputMode == CSettings.OutputMode.auto)
                {
                    delay = this.outputDelay;
                }
            }

            if (this.pttOnToneVolume > 0.0)
            {
                BeepOutput(pttOnToneType, pttOnToneVolume, delay);
            }

            MusicMute(true, false);

            // An existing capture, such as VOX, is reused; otherwise capture is started here.
            if ((this.IsMicCapturing() || MicCaptureStart()))
            {
                PttPush();

                if ((gpsNotice & (int)GpsNoticeType.PTT) == (int)GpsNoticeType.PTT)
                {
                    DBG.MSG("PTT GPS Send\n");
                    GpsSend(CGps.Type.Ptt, GetDestCurrentCallInfo());
                }
                if (IsSendTacReq())
                {
                    DBG.MSG("TAC REQ ON\n");
                    sessionManager.SetTacReq(true);
                }
                // The destination actually used is kept in destSendCallInfo.
                GetDestCurrentCallInfo().CopyTo(GetDestSendCallInfo());
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Ends a transmission. In VOX mode the microphone stays open so detection continues. It
        /// stops TOT, clears the send call and the pending in-voice responses, plays the release
        /// tone and clears noSend. It returns true on every call.
        /// </summary>
        public bool SendVoiceEnd()
        {
            bool result = false;

            PttRelease();

            if (!IsVox())
            {
                MicCaptureStop();
            }

            totManager.PttOff();

            this.sessionManager.SetSendCallInfo(null);

            this.tacRespVoiceSend = 0;
            this.dataRespVoiceSend = 0;

            if (pttOffToneVolume > 0.0)
            {
                BeepOutput(pttOffToneType, pttOffToneVolume);
            }

            noSend = false;

            result = true;

            return result;
        }

        public bool IsMicCapturing()
        {
            return this.isMicCapturing;
        }

        /// <summary>
        /// Stops any previous capture so OnMicInput is attached only once, then starts the
        /// recorder. On CannnotRecord it shows a notification once, until a successful start or a
        /// phone-state change clears firstMicNotice, and beeps on every failure. Any failure ends
        /// in MicCaptureStop.
        /// </summary>
        public bool MicCaptureStart()
        {
            bool result = false;
            DalbezaVoiceRecorderState hr = DalbezaVoiceRecorderState.Error;

            try
            {
                MicCaptureStop();

                IVoiceRecorderService recorderService = DependencyService.Get<IVoiceRecorderService>();
                recorderService.OnVoiceInput += OnMicInput;
                hr = recorderService.Start();
                if (hr != DalbezaVoiceRecorderState.OK)
                {
                    if (DalbezaVoiceRecorderState.CannnotRecord == hr)
                    {
                        if (!firstMicNotice)
                        {
                            DBG.MSG("MicCaptureStart(): CANNOT_RECORD");
                            INotificationService notification = DependencyService.Get<INotificationService>();
                            string message = Properties.Resources.IDS_STRING_MICROPHONE_CANNOT_RECORD;
                            notification.Notification(null, message);
                            firstMicNotice = true;
                        }
                        BeepOutput(MicErrorBeep, otherBeepLevel);
                    }
                }
                else
                {
                    firstMicNotice = false;
                    result = true;
                }
            }
            catch (Exception e)
            {
                DBG.MSG("MicCaptureStart - Exception {0}\n", e.Message);
            }

            // The capture flag follows the result, and MicCaptureStart is raised only on success.
            this.isMicCapturing = result;
            if (isMicCapturing)
            {
                this.DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.MicCaptureStart));
            }
            else
            {
                this.MicCaptureStop();
            }
            DBG.MSG("MicCaptureStart - result={0}\n", result);

            return result;
        }

        /// <summary>
        /// Releases PTT, detaches the input handler and stops the recorder. MicCaptureEnd is raised
        /// only if capture was active, and the partial block is dropped.
        /// </summary>
        public void MicCaptureStop()
        {
            try
            {
                IVoiceRecorderService recorderService = DependencyService.Get<IVoiceRecorderService>();
                this.PttRelease();
                recorderService.OnVoiceInput -= OnMicInput;
                recorderService.Stop();
            }
            catch (Exception e)
            {
                DBG.MSG("MicCaptureStop - Exception {0}\n", e.Message);
            }
            if (this.isMicCapturing)
            {
                this.DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.MicCaptureEnd));
            }
            this.isMicCapturing = false;
            micTmpBuffer = null;

            DBG.MSG("MicCaptureStop\n");
        }

        public bool IsPttPush()
        {
            return this.isPttPush;
        }

        /// <summary>
        /// Raises PttPush only on a change from released to pushed, and returns true on every call.
        /// </summary>
        private bool PttPush()
        {
            if (!isPttPush)
            {
                DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.PttPush));
            }
            isPttPush = true;
            return true;
        }

        private void PttRelease()
        {
            if (isPttPush)
            {
                DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.PttRelease));
            }
            isPttPush = false;
            return;
        }

        public void EchoCancelerEnable(bool enable)
        {
            isEcoCanceler = enable;
        }

        /// <summary>
        /// Turning recording off also stops any recording in progress; turning it on affects the
        /// next new call.
        /// </summary>
        public void RecorderEnable(bool enable)
        {
            isVoiceRecorder = enable;
            if (!enable)
            {
                voiceRecorder.RecordStop();
            }
        }

        public void MicCaptureVolumeChange(double volume)
        {
            this.micVolume = volume;
        }

        public void VoicePlayerVolumeChange(double volume)
        {
            this.voiceVolume = volume;
        }

        public void CallInitVibPatternChanged(CVibrate.Type type)
        {
            callInitVibPatternType = type;
        }

        public void MessageVibPatternChanged(CVibrate.Type type)
        {
            messageVibPatternType = type;
        }

        public void CallInitBeepVolumeChanged(double volume)
        {
            callInitBeepLevel = volume;
        }

        /// <summary>
        /// With preview set, the tone plays at the current call-start level.
        /// </summary>
        public void CallInitBeepTypeChanged(CBeep.Type type, bool preview)
        {
            callInitBeepType = type;
            if (preview)
            {
                BeepOutput(callInitBeepType, callInitBeepLevel);
            }
        }

        public void MessageBeepVolume(double volume)
        {
            this.messageBeepLevel = volume;
        }

        public void MessageBeepType(CBeep.Type type, bool preview)
        {
            this.messageBeepType = type;
            if (preview)
            {
                BeepOutput(messageBeepType, messageBeepLevel);
            }
        }

        public void OtherBeepVolume(double volume)
        {
            this.otherBeepLevel = volume;
        }

        public void OtherBeepType(CBeep.Type type, bool preview)
        {
            if (preview)
            {
                BeepOutput(CBeep.Type.Error1, otherBeepLevel);
            }
        }

        public void SilentModeChanged(bool enable)
        {
            this.silentMode = enable;
        }

        public void PttOnVolume(double volume)
        {
            DBG.MSG("CDispatcher.PttOnVolume \n");
            pttOnToneVolume = volume;
        }

        public void PttOnToneType(CBeep.Type type, bool preview)
        {
            DBG.MSG("CDispatcher.PttOnToneType \n");
            pttOnToneType = type;
            if (preview)
            {
                BeepOutput(pttOnToneType, pttOnToneVolume);
            }
        }

        public void PttOffVolume(double volume)
        {
            DBG.MSG("CDispatcher.PttOffVolume \n");
            pttOffToneVolume = volume;
        }

        public void PttOffToneType(CBeep.Type type, bool preview)
        {
            DBG.MSG("CDispatcher.PttOffToneType \n");
            pttOffToneType = type;
            if (preview)
            {
                BeepOutput(pttOffToneType, pttOffToneVolume);
            }
        }

        /// <summary>VoIPモードをアップデートする</summary>
        /// <returns>true:VoIPモードの状態変化あり,false:VoIPモードの状態変化なし</returns>
        private bool UpdateModeCommunication()
        {
            bool prev = isModeInCommunication;

            switch (this.outputMode)
            {
                case CSettings.OutputMode.normal:
                    isModeInCommunication = false;
                    break;
                case CSettings.OutputMode.auto:
                    // Voxでは切り替えない
                    if (IsVox())
                    {
                        isModeInCommunication = false;
                    }
                    else if (sessionManager.IsReceiving() || sessionManager.IsSending())
                    {
                        isModeInCommunication = true;
                    }
                    else
                    {
                        isModeInCommunication = false;
                    }
                    break;
                case CSettings.OutputMode.voip:
                default:
                    isModeInCommunication = true;
                    break;
            }
            return (this.isModeInCommunication == prev) ? false : true;
        }

        /// <summary>
        /// Music is muted or unmuted only while the phone is idle; errors are logged.
        /// </summary>
        private void MusicMute(bool mute, bool unmute)
        {
            try
            {
                IPhoneStateService phoneStateService = DependencyService.Get<IPhoneStateService>();
                DalbezaPhoneState state = phoneStateService.GetCurrentState();
                if (state != DalbezaPhoneState.Idle)
                {
                    DBG.MSG($"CDispatcher.MusicMute - skip. phone status is {state}.\n");
                    return;
                }

                IVoicePlayerService voicePlayerService = DependencyService.Get<IVoicePlayerService>();
                voicePlayerService.MusicMute(mute, unmute);
            }
            catch (Exception e)
            {
                DBG.MSG($"{e.Message}\n");
            }
        }

        /// <summary>
        /// Stores the routing choice and provisionally sets communication mode to voip only. While
        /// the phone is idle it recomputes the mode and routes player and recorder, forcing the
        /// speakerphone off when headphones are plugged in. In every case it starts a 1000 ms mute
        /// window and drops queued speaker audio.
        /// </summary>
        public bool EnableSpeakerphone(bool isSpeakerphone, CSettings.OutputMode outputMode)
        {
            bool result = false;
            bool prev = isModeInCommunication;
            this.isSpeakerphone = isSpeakerphone;
            this.outputMode = outputMode;
            this.isModeInCommunication = (outputMode == CSettings.OutputMode.voip); //VoIPモード(true):音声Mixerで処理（HPF、DP給電なし(6dB)）,標準モード(false):トランスパス

            try
            {
                IPhoneStateService phoneStateService = DependencyService.Get<IPhoneStateService>();
                DalbezaPhoneState state = phoneStateService.GetCurrentState();
                if (state != DalbezaPhoneState.Idle)
                {
                    DBG.MSG($"CDispatcher.EnableSpeakerphone - skip. phone status is {state}.\n");
                }
                else
                {
                    UpdateModeCommunication();
                    IVoicePlayerService voicePlayerService = DependencyService.Get<IVoicePlayerService>();
                    IVoiceRecorderService voiceRecorderService = DependencyService.Get<IVoiceRecorderService>();
                    if (voicePlayerService.HeadphonesPluggedIn())
                    {
                        voicePlayerService.EnableSpeakerphone(false, this.isModeInCommunication);
                        voiceRecorderService.EnableSpeakerphone(false, this.isModeInCommunication);
                    }
                    else
                    {
                        voicePlayerService.EnableSpeakerphone(this.isSpeakerphone, this.isModeInCommunication);
                        voiceRecorderService.EnableSpeakerphone(this.isSpeakerphone, this.isModeInCommunication);
                    }
                    DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.VoIPModeChange));
                    // A change of mode keeps silent output running for 20 ticks, which is 800 ms.
                    if (prev != isModeInCommunication)
                    {
                        this.dummySpeakerOut = 20;
                    }
                    else
                    {
                        this.dummySpeakerOut = 0;
                    }
                }
            }
            catch (Exception e)
            {
                DBG.MSG($"{e.Message}\n");
            }
            muteStartTime = this.timerSw.ElapsedMilliseconds;
            lock (this.speakerOutputQueueLock)
            {
                this.speakerOutputQueue.Clear();
            }
            return result;
        }

        public void SetOutputDelay(int delay)
        {
            outputDelay = delay;
        }

        /// <summary>
        /// Stops the player, applies speakerphone and Bluetooth routing, and starts it again. The
        /// outcome is stored in isVoicePlaying.
        /// </summary>
        public bool VoicePlayerStart(bool isSpeakerphone, bool isBluetoothHeadset)
        {
            bool result = false;
            this.isSpeakerphone = isSpeakerphone;
            this.isBluetoothHeadset = isBluetoothHeadset;

            try
            {
                IVoicePlayerService voicePlayerService = DependencyService.Get<IVoicePlayerService>();
                VoicePlayerStop();

                EnableSpeakerphone(isSpeakerphone, outputMode);
                voicePlayerService.EnableBluetoothHeadset(isBluetoothHeadset);
                if (voicePlayerService.Start())
                {
                    result = true;
                }
            }
            catch (Exception e)
            {
                DBG.MSG($"{e.Message}\n");
            }
            isVoicePlaying = result;

            return result;
        }

        /// <summary>
        /// The flag is cleared first, so a later return to idle does not restart the player.
        /// </summary>
        public void VoicePlayerStop()
        {
            isVoicePlaying = false;
            try
            {
                IVoicePlayerService voicePlayerService = DependencyService.Get<IVoicePlayerService>();
                lock (this.speakerOutputQueueLock)
                {
                    while (this.speakerOutputQueue.Count > 0)
                    {
                        this.speakerOutputQueue.Dequeue();
                    }
                }
                voicePlayerService.Stop();
            }
            catch (Exception e)
            {
                DBG.MSG($"{e.Message}\n");
            }
        }

        /// <summary>
        /// Discards input while a TOT penalty, forced capture or a phone call is active. Otherwise
        /// it joins the carried-over bytes with the new ones and queues whole 640-byte blocks. For
        /// example, 100 carried bytes plus 1300 new bytes give 1400 bytes: 2 blocks are queued and
        /// 120 bytes are carried over.
        /// </summary>
        private void OnMicInput(object sender, byte[] bytes)
        {
            IPhoneStateService phoneStateService = DependencyService.Get<IPhoneStateService>();
            DalbezaPhoneState state = phoneStateService.GetCurrentState();

            // TOT Penalty(送信不能) or 強制通話マイクONのために取り込んでいる or 通話中ならバッファクリアして何もしない
            // マイク入力抑止
            if (isTotPenaltyEnable || bForceMicCapture || state != DalbezaPhoneState.Idle)
            {
                micTmpBuffer = null;
                lock (this.micInputQueueLock)
                {
                    while (this.micInputQueue.Count > 0)
                    {
                        this.micInputQueue.Dequeue();
                    }
                }
            }
            else
            {
                if (this.micTmpBuffer != null)
                {
                    byte[] new_bytes = new byte[this.micTmpBuffer.Length + bytes.Length];
                    Buffer.BlockCopy(this.micTmpBuffer, 0, new_bytes, 0, this.micTmpBuffer.Length);
                    Buffer.BlockCopy(bytes, 0, new_bytes, this.micTmpBuffer.Length, bytes.Length);
                    bytes = new_bytes;
                    micTmpBuffer = null;
                }
                for (int i = 0; i < (bytes.Length / this.voiceSize); i++)
                {
                    CVoice newVoice = new CVoice();
                    newVoice.Set(bytes, this.voiceSize * i, this.voiceSize, CVoice.Type.Pcm);
                    lock (this.micInputQueueLock)
                    {
                        this.micInputQueue.Enqueue(newVoice);
                    }
                }

                int remind = bytes.Length % this.voiceSize;
                if (remind != 0)
                {
                    this.micTmpBuffer = new byte[remind];
                    Buffer.BlockCopy(bytes, (bytes.Length - remind), this.micTmpBuffer, 0, remind);
                }
            }
            // Signalled in both branches, so MicInputTask also clears its own queues during
            // suppression.
            this.micTaskEvent.Set();
        }

        /// <summary>
        /// Sends a clear down only for Tel calls, preferring the call being sent; for a received
        /// Tel call the IDs are swapped to address the caller. The session clear-down flag is set
        /// before the filler packets are built, because VoiceSendReq copies that flag into each
        /// packet.
        /// </summary>
        public void ClrDown()
        {
            CCallInfo destCallInfo = new CCallInfo();

            if (this.sessionManager.IsClearDown())
            {
                DBG.MSG($"Clear down is already.\n");
                return;
            }

            if(this.sessionManager.GetSendCallInfo().CallType == CCallInfo.CallTypes.Tel)
            {
                this.sessionManager.GetSendCallInfo().CopyTo(destCallInfo);
            }
            else if(this.sessionManager.GetRecvCallInfo().CallType == CCallInfo.CallTypes.Tel)
            {
                this.sessionManager.GetRecvCallInfo().CopyTo(destCallInfo);
                destCallInfo.DstID = destCallInfo.SrcID;
                destCallInfo.SrcID = this.sessionManager.MySrcID;
            }
            else
            {
                DBG.MSG($"Clear down is skip.\n");
                return;
            }

            DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.ClearDown, destCallInfo));
            DBG.MSG($"Set Clear down.\n");

            this.sessionManager.SetSendClearDown(true);

            if (IsVox())
            {
                this.voxOperationProhibited = true;
            }

            for (int i = 0; i < autoVoiceSendCount; i++)
            {
                // Each of the autoVoiceSendCount packets carries 320 bytes of 0xFF as its payload.
                var bytes = Enumerable.Repeat<byte>(0xFF, 320).ToArray();
                this.VoiceSendReq(destCallInfo, bytes);
            }
        }

        /// <summary>
        /// SPEAKER、TEL、PTT関連の処理を高分解能タイマー内で行う
        /// SPEAKERの処理がSend()を起動する流れになっているので高分解能タイマー内で行う。
        /// </summary>
        private void OnHrIntervalTimer(object sender, System.EventArgs e)
        {
            this.VoiceSend();
            this.speakerTaskEvent.Set();
        }

        /// <summary>
        /// Location is polled only while running, with location services enabled and a nonzero
        /// gpsNotice.
        /// </summary>
        private bool isGpsGet()
        {
            IPermissionUtils util = DependencyService.Get<IPermissionUtils>();
            if (!isRunning) {
                return false;
            }
            if (!util.IsLocationEnabled())
            {
                return false;
            }
            if (gpsNotice == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 一定時間ごとにビープ音を鳴らす
        /// </summary>
        private void OnBeepRepeatTimer(object sender, System.EventArgs e)
        {
            bool repeatBeep = (beepRepeatTimerTick % 2) == 0;
            bool repeatBeep2 = true;
            beepRepeatTimerTick++;
            if (isTotPenaltyEnable && IsPttPush())
            {
                if (repeatBeep2)
                {
                    BeepOutput(TotPenaltyBeep, otherBeepLevel);
                }
            }
            else if (noSend && IsPttPush())
            {
                if (repeatBeep)
                {
                    BeepOutput(noSendBeep, otherBeepLevel);
                }
            }
        }

        /// <summary>
        /// Only an authorized device sends position packets. gpsSendCount copies, each with RSSI
        /// and the latest NMEA text, go to the data queue with the PTT or normal header.
        /// </summary>
        private void GpsSend(CGps.Type gps_type, CCallInfo baseCallInfo)
        {
            if (!this.registManager.IsAuthorized())
            {
                return;
            }

            CPacket packet;
            for (int i = 0; i < gpsSendCount; i++)
            {
                packet = new CPacket();
                packet.SetCallInfo(baseCallInfo);
                packet.SetRssi(this.networkRssi, this.networkType);
                packet.SetGps(this.gpsNmeaString);
                if (gps_type == CGps.Type.Ptt)
                {
                    packet.SetGpsPttHeader();
                }
                else
                {
                    packet.SetGpsHeader();
                }

                lock (this.dataPacketQueueLock)
                {
                    this.dataPacketQueue.Enqueue(packet);
                }
            }
        }

        /// <summary>
        /// 1秒ごとにGPS情報を送る
        /// </summary>
        private void OnGpsSendTimer(object sender, System.EventArgs e)
        {
            this.gpsSendTimerTick++;

            if ((this.gpsSendTimerTick % gpsSendInterval) == 0 && (this.gpsNotice & (int)GpsNoticeType.PERIODIC) == (int)GpsNoticeType.PERIODIC)
            {
                CCallInfo destCallInfo = new CCallInfo();

                // 受信中の場合は送信アドレスを相手先にして送信
                if (sessionManager.IsReceiving() && !sessionManager.IsRecvClearDown())
                {
                    this.sessionManager.GetRecvCallInfo().CopyTo(destCallInfo);
                    CCallInfo.CallTypes callType = destCallInfo.CallType;
                    if (callType == CCallInfo.CallTypes.Individual || callType == CCallInfo.CallTypes.Tel)
                    {
                        destCallInfo.DstID = this.sessionManager.GetRecvCallInfo().SrcID;
                    }
                }
                // 送信中の場合
                else if (sessionManager.IsSending())
                {
                    this.sessionManager.GetSendCallInfo().CopyTo(destCallInfo);
                }
                else
                {
                    destCallInfo.CallType = CCallInfo.CallTypes.Individual;
                    destCallInfo.DstID = this.sessionManager.MySrcID;
                }

                destCallInfo.SrcID = this.sessionManager.MySrcID;

                destCallInfo.TalkGroup = this.sessionManager.MyTalkgroup;
                DBG.MSG("Normal GPS Send\n");

                this.GpsSend(CGps.Type.Normal, destCallInfo);
            }
        }

        /// <summary>
        /// None and PenaltyEnd clear the penalty, and PenaltyEnd restarts TOT if PTT is still held.
        /// Alert beeps when tones are enabled. PenaltyStart ends the transmission and sets the
        /// penalty. Tel calls skip Alert and PenaltyStart when tot_tel is off.
        /// </summary>
        private void OnTotNotify(object sender, CTotManagerArgs args)
        {
            switch (args.notify)
            {
                case CTotManagerArgs.Notify.None:
                    isTotPenaltyEnable = false;
                    break;
                case CTotManagerArgs.Notify.Alert:
                    if (sessionManager.GetSendCallInfo().CallType == CCallInfo.CallTypes.Tel && isTotTel == false)
                    {
                        break;
                    }
                    if (isTotToneEnable == true)
                    {
                        BeepOutput(TotBeep, otherBeepLevel);
                    }
                    break;
                case CTotManagerArgs.Notify.PenaltyStart:
                    if (sessionManager.GetSendCallInfo().CallType == CCallInfo.CallTypes.Tel && isTotTel == false)
                    {
                        break;
                    }
                    // The transmission is ended first, then the flag is set so that microphone
                    // input is discarded until the penalty ends.
                    SendVoiceEnd();
                    this.isTotPenaltyEnable = true;
                    break;
                case CTotManagerArgs.Notify.PenaltyEnd:
                    isTotPenaltyEnable = false;

                    if (IsPttPush())
                    {
                        totManager.PttOn();
                    }
                    break;
                case CTotManagerArgs.Notify.Update:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Queues the auth token as a data packet only when connected, holding a token, and with
        /// provisioning finished and applied. Returning true lets the 100 ms timer start the
        /// authorization period and the response timer.
        /// </summary>
        private bool AuthTokenSend()
        {
            if (!this.networkSocket.IsConnected())
            {
                return false;
            }

            if (cfgClient.authToken == "")
            {
                return false;
            }

            if (!IsProvisioningFinished || provApplyFailed)
            {
                return false;
            }

            DBG.INFO("Send Authorization Token");
            CPacket packet = new CPacket();
            packet.SetAuthToken(cfgClient.authToken);

            lock (this.dataPacketQueueLock)
            {
                this.dataPacketQueue.Enqueue(packet);
            }

            return true;
        }

        /// <summary>
        /// True only when the socket is connected and registManager reports that the device is
        /// authorized.
        /// </summary>
        public bool IsConnectedAndAuthorized()
        {
            bool result = false;

            if (!this.networkSocket.IsConnected())
            {
                DBG.MSG("IsConnectedAndAuthorized - not connected.\n");
                return result;
            }
            if (!registManager.IsAuthorized())
            {
                DBG.MSG("IsConnectedAndAuthorized - not authorized.\n");
                return result;
            }

            result = true;

            return result;
        }

        /// <summary>
        /// Converts session manager events into dispatcher events and updates destinations,
        /// priority blocking, history, buffering, recording and cues to match.
        /// </summary>
        public void OnSessionManagerEventHandler(object sender, CSessionManagerArgs e)
        {
            DBG.MSG($"##### CDispatcher.SessionManagerEventHandler - {e.eventType}\n");
            switch (e.eventType)
            {
                case CSessionManager.EventType.Recv:
                    // A received call that carries a message does not raise RecvVoice.
                    if (string.IsNullOrEmpty(e.callInfo.GetMessage()))
                    {
                        DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.RecvVoice, e.callInfo));
                    }
                    break;
                case CSessionManager.EventType.Send:
                    DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.SendVoice, e.callInfo));
                    break;
                case CSessionManager.EventType.ResumeRecv:
                    DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.RecvVoiceResume, e.callInfo));
                    noSend = false;
                    // With talkback time left, the current destination becomes the reply target:
                    // ID 0 for All, the caller's SrcID for Individual, and DstID otherwise.
                    if (sessionManager.GetTalkbackTime(e.callInfo) > 0)
                    {
                        if (e.callInfo.CallType == CCallInfo.CallTypes.All)
                        {
                            SetDestCurrentCallInfo(e.callInfo.CallType, 0, e.callInfo.TelNumber, e.callInfo.Prio);
                        }
                        else if (e.callInfo.CallType == CCallInfo.CallTypes.Individual)
                        {
                            SetDestCurrentCallInfo(e.callInfo.CallType, e.callInfo.SrcID, e.callInfo.TelNumber, e.callInfo.Prio);
                        }
                        else
                        {
                            SetDestCurrentCallInfo(e.callInfo.CallType, e.callInfo.DstID, e.callInfo.TelNumber, e.callInfo.Prio);
                        }
                    }
                    // With standby calls on and destination display set to all or txrx, the
                    // default destination also follows the incoming call.
                    if (standbyCall && (destLcd == CProvConfig.LcdDestMode.all || destLcd == CProvConfig.LcdDestMode.txrx))
                    {
                        if (e.callInfo.CallType == CCallInfo.CallTypes.All)
                        {
                            SetDestDefaultCallInfo(e.callInfo.CallType, GetDestCurrentCallInfo().SrcID, 0, e.callInfo.TelNumber);
                        }
                        else if (e.callInfo.CallType == CCallInfo.CallTypes.Individual)
                        {
                            SetDestDefaultCallInfo(e.callInfo.CallType, GetDestCurrentCallInfo().SrcID, e.callInfo.SrcID, e.callInfo.TelNumber);
                        }
                        else
                        {
                            SetDestDefaultCallInfo(e.callInfo.CallType, GetDestCurrentCallInfo().SrcID, e.callInfo.DstID, e.callInfo.TelNumber);
                        }
                    }
                    break;
                case CSessionManager.EventType.NewRecv:
                    // NewRecv only fills the speaker queue and plays cues for voice calls; message
                    // calls still update the destinations below.
                    int delayMs = 0;
                    GetRecvVoiceCallInfo().NewCall();

                    MusicMute(true, false);

                    // 初めて受信してスピーカーへの出力はまだ
                    if (string.IsNullOrEmpty(e.callInfo.GetMessage()))
                    {
                        if (this.UpdateModeCommunication())
                        {
                            EnableSpeakerphone(isSpeakerphone, outputMode);
                            if (outputMode == CSettings.OutputMode.auto)
                            {
                                delayMs = outputDelay;
                            }
                        }

                        // noSend becomes true when the incoming call outranks the call being sent.
                        if (sessionManager.IsRecvHighPriority(sessionManager.GetSendCallInfo(), e.callInfo)) {
                            noSend = true;
                        }
                        else {
                            noSend = false;
                        }

                        // 送信より低い優先度の場合は履歴に残さない
                        if (!sessionManager.IsSending() || sessionManager.IsRecvHighPriority(sessionManager.GetSendCallInfo(), e.callInfo))
                        {
                            if (e.callInfo.CallType == CCallInfo.CallTypes.Tel)
                            {
                                this.recvTelHistory.AddEntry(e.callInfo);
                            }
                            else
                            {
                                this.recvHistory.AddEntry(e.callInfo);
                            }
                        }

                        // The queue is cleared and filled with silent blocks so playback starts
                        // with a jitter buffer. For example, a buffering count of 2 with a 200 ms
                        // delay gives 2 + 5 = 7 blocks, which is 280 ms.
                        lock (this.speakerOutputQueueLock)
                        {
                            int jitter = this.speakerBufferingCount;
                            if (delayMs > 0) {
                                jitter = jitter + (delayMs / hrTimerInterval);
                            }
                            /*リストの開放*/
                            this.speakerOutputQueue.Clear();

                            /*データをバッファリングする為に同じ無音データをリストに入れる*/
                            for (int i = 0; i < jitter; i++)
                            {
                                var voice = new CVoice();
                                voice.Set(new byte[this.voiceSize], 0, this.voiceSize, CVoice.Type.Pcm);
                                this.speakerOutputQueue.Enqueue(voice);
                            }
                        }

                        // Recording starts only when disp_rec is on (on by default) and the user
                        // enabled recording.
                        if (KEnum.ParseEx<CProvConfig.OffOn>(provConfig.GetStr(CProvConfig.Name.disp_rec), CProvConfig.OffOn.on) == CProvConfig.OffOn.on && isVoiceRecorder)
                        {
                            voiceRecorder.RecordStart(e.callInfo);
                        }

                        CallInitVibrateOutput();
                        BeepOutput(callInitBeepType, callInitBeepLevel, delayMs);

                        this.DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.RecvVoiceNew, e.callInfo));
                    }
                    if (sessionManager.GetTalkbackTime(e.callInfo) > 0)
                    {
                        if (e.callInfo.CallType == CCallInfo.CallTypes.All)
                        {
                            SetDestCurrentCallInfo(e.callInfo.CallType, 0, e.callInfo.TelNumber, e.callInfo.Prio);
                        }
                        else if (e.callInfo.CallType == CCallInfo.CallTypes.Individual)
                        {
                            SetDestCurrentCallInfo(e.callInfo.CallType, e.callInfo.SrcID, e.callInfo.TelNumber, e.callInfo.Prio);
                        }
                        else
                        {
                            SetDestCurrentCallInfo(e.callInfo.CallType, e.callInfo.DstID, e.callInfo.TelNumber, e.callInfo.Prio);
                        }
                    }
                    if (standbyCall && (destLcd == CProvConfig.LcdDestMode.all || destLcd == CProvConfig.LcdDestMode.txrx))
                    {
                        if (e.callInfo.CallType == CCallInfo.CallTypes.All)
                        {
                            SetDestDefaultCallInfo(e.callInfo.CallType, GetDestCurrentCallInfo().SrcID, 0, e.callInfo.TelNumber);
                        }
                        else if (e.callInfo.CallType == CCallInfo.CallTypes.Individual)
                        {
                            SetDestDefaultCallInfo(e.callInfo.CallType, GetDestCurrentCallInfo().SrcID, e.callInfo.SrcID, e.callInfo.TelNumber);
                        }
                        else
                        {
                            SetDestDefaultCallInfo(e.callInfo.CallType, GetDestCurrentCallInfo().SrcID, e.callInfo.DstID, e.callInfo.TelNumber);
                        }
                    }
                    break;
                case CSessionManager.EventType.ChangeSrcRecv:
                    DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.RecvChangeSrc, e.callInfo));
                    break;
                // noSend is set from the same priority check, with the send call first. History is
                // written unless a reception outranks this send.
                case CSessionManager.EventType.NewSend:
                    DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.SendVoiceNew, e.callInfo));

                    if (sessionManager.IsRecvHighPriority(e.callInfo, sessionManager.GetRecvCallInfo())) {
                        noSend = true;
                    }
                    else {
                        noSend = false;
                    }

                    // 受信より低い優先度の場合は履歴に残さない
                    if (!sessionManager.IsReceiving() || sessionManager.IsRecvLowPriority(e.callInfo, sessionManager.GetRecvCallInfo()))
                    {
                        if (e.callInfo.CallType == CCallInfo.CallTypes.Tel)
                        {
                            sendTelHistory.AddEntry(e.callInfo);
                        }
                        else
                        {
                            sendHistory.AddEntry(e.callInfo);
                        }
                    }
                    break;
                case CSessionManager.EventType.EndSend:
                    DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.SendVoiceEnd, e.callInfo));
                    break;
                case CSessionManager.EventType.SendTalkbackEnd:
                    DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.SendTalkbackEnd, e.callInfo));
                    break;
                case CSessionManager.EventType.RecvTalkbackEnd:
                    DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.RecvTalkbackEnd, e.callInfo));
                    noSend = false;
                    break;
                case CSessionManager.EventType.TalkbackEndComplete:
                    DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.TalkbackEndComplete, e.callInfo));
                    break;
                // Stops recording, sends a clear down if the other side has not sent one, restores
                // the manual destination from the default and unmutes music. The current
                // destination follows only when the call has talkback time.
                case CSessionManager.EventType.TalkbackEnd:
                    voiceRecorder.RecordStop();
                    DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.TalkbackEnd, e.callInfo));
                    if (!sessionManager.IsRecvClearDown())
                    {
                        ClrDown();
                    }
                    noSend = false;
                    SetDestManualCallInfo(GetDestDefaultCallInfo().CallType, GetDestDefaultCallInfo().SrcID, GetDestDefaultCallInfo().DstID, GetDestDefaultCallInfo().TelNumber);
                    if (sessionManager.GetTalkbackTime(e.callInfo) > 0)
                    {
                        SetDestCurrentCallInfo(GetDestManualCallInfo().CallType, GetDestManualCallInfo().DstID, GetDestManualCallInfo().TelNumber, GetDestManualCallInfo().Prio);
                    }
                    MusicMute(false, true);
                    break;
                case CSessionManager.EventType.RTPRelease:
                    DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.RTPRelease, e.callInfo));
                    GetRecvVoiceCallInfo().CallType = CCallInfo.CallTypes.None;
                    break;
                case CSessionManager.EventType.SendRelease:
                    DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.SendRelease, e.callInfo));
                    break;
                case CSessionManager.EventType.TalkbackStart:
                    break;
                case CSessionManager.EventType.TalkbackCancel:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 100msごとの定期処理
        /// </summary>
        private void On100msIntervalTimer(object sensder, EventArgs e)
        {
            timer100msCounter++;

            if (this.isRunning)
            {
                // Each meter reports its peak and then resets to 0, so each 200 ms window starts
                // fresh.
                if ((timer100msCounter % 2) == 0)
                {
                    // スピーカー出力レベルの更新
                    if (speakerLevelPercentOld != speakerLevelPercent)
                    {
                        DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.UpdateSpeakerLevel, (object)speakerLevelPercent));
                    }
                    speakerLevelPercentOld = speakerLevelPercent;
                    speakerLevelPercent = 0.0;

                    if (micLevelPercentOld != micLevelPercent)
                    {
                        DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.UpdateMicLevel, (object)micLevelPercent));
                    }
                    micLevelPercentOld = micLevelPercent;
                    micLevelPercent = 0.0;
                }
                // Lets the session manager know when all queued received audio has been played.
                sessionManager.SetRecvBufferEmpty(speakerOutputQueue.Count == 0);

                if (sessionManager.IsTacReq() || sessionManager.IsMsgReq())
                {
                    // 一定時間応答がなければ TAC RESPをリセットする
                    if (sessionManager.GetSendCallInfo().GetNewCallElapsedTime() > sendTacTimeout)
                    {
                        DBG.MSG("TAC REQ OFF2\n");
                        if (sessionManager.IsMsgReq())
                        {
                            sessionManager.GetSendCallInfo().SetMessage(string.Empty);
                            DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.MsgNoResp));
                            BeepOutput(TacNgBeep, otherBeepLevel);
                        }
                        else if (!sessionManager.IsTacResp())
                        {
                            DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.TacNoResp));
                            BeepOutput(TacNgBeep, otherBeepLevel);
                        }
                        sessionManager.SetTacResp(false);
                        sessionManager.SetTacReq(false);
                        sessionManager.SetMsgReq(false);
                    }
                }

                if (networkSocket.IsConnected())
                {
                    // 登録/認証要求の送信後に一定時間応答がなければ切断する
                    if (registManager.CheckRequestTimeout())
                    {
                        DBG.INFO("Disconnect (reason: no response)");
                        networkSocket.Reset();
                        return;
                    }

                    // 認証チェック
                    if (registManager.CheckAuthorizationPeriod() && AuthTokenSend())
                    {
                        // 認証
                        registManager.UpdateAuthorizationPeriod();
                        registManager.StartRequestSendTimer();
                    }

                    // 登録チェック
                    if (registManager.IsAuthorized() && registManager.CheckRegist())
                    {
                        // While transmitting, the registration flag rides on the next
                        // GetSendCount() voice packets instead of a separate registration packet.
                        if (IsPttPush() && !noSend)
                        {
                            /*スペースシフト等で送信された場合は登録要求フラグを送るまでに必ず指定回数かかるようにする*/
                            registVoiceSendCount = registManager.GetSendCount();
                            registManager.SetCurrentSendCount(registManager.GetSendCount());
                        }
                        else
                        {
                            var packet = new CPacket();
                            packet.SetCallInfo(sessionManager.GetRegistCallInfo());
                            packet.SetRssi(this.networkRssi, this.networkType);
                            packet.SetRegistHeader();
                            lock (this.dataPacketQueueLock)
                            {
                                this.dataPacketQueue.Enqueue(packet);
                            }
                        }
                    }
                }

                CPacket dataPacket;

                // Only one data packet leaves per tick; the rest wait in dataPacketQueue.
                lock (dataPacketQueueLock)
                {
                    if (dataPacketQueue.Count > 0)
                    {
                        dataPacket = dataPacketQueue.Dequeue();
                    }
                    else
                    {
                        dataPacket = null;
                    }
                }

                if (dataPacket != null)
                {
                    lock (this.sendPacketQueueLock)
                    {
                        this.sendPacketQueue.Enqueue(dataPacket);
                    }
                    packetSendTaskEvent.Set();
                }
            }
        }

        /// <summary>
        /// Reads RSSI every second, then does nothing more while the phone is not idle. Otherwise
        /// it runs the forced-capture countdown, or follows headphone changes and keeps VOX capture
        /// running. Exceptions are logged.
        /// </summary>
        private void On1secIntervalTimer(object sender, EventArgs e)
        {
            ISharedApi sharedApi = Xamarin.Forms.DependencyService.Get<ISharedApi>();
            networkRssi = sharedApi.GetRssi(ref networkType, ref networkAnt);

            try
            {
                IPhoneStateService phoneStateService = DependencyService.Get<IPhoneStateService>();
                DalbezaPhoneState state = phoneStateService.GetCurrentState();
                if (state != DalbezaPhoneState.Idle)
                {
                    DBG.MSG($"CDispatcher.On1secIntervalTimer - skip. phone status is {state}.\n");
                    return;
                }

                // Example with count 5: the tick that leaves 4 opens the microphone, ticks leaving
                // 3, 2 and 1 keep it open, and the tick reaching 0 stops it, which is about four
                // seconds. An active talk cancels the countdown without stopping capture.
                if (ForceMicCaptureCount > 0)
                {
                    ForceMicCaptureCount--;
                    if (sessionManager.IsTalk())
                    {
                        ForceMicCaptureCount = 0;
                        bForceMicCapture = false;
                    }
                    else if (!IsVox() && !sessionManager.IsTalk())
                    {
                        if (ForceMicCaptureCount == 0 && bForceMicCapture == true)
                        {
                            DBG.MSG($"CDispatcher.On1secIntervalTimer - MicCaptureStop !!!!!\n");
                            bForceMicCapture = false;
                            MicCaptureStop();
                        }
                        else if (ForceMicCaptureCount > 1 && !IsMicCapturing() && !sessionManager.IsTalk())
                        {
                            DBG.MSG($"CDispatcher.On1secIntervalTimer - MicCaptureStart !!!!!\n");
                            bForceMicCapture = true;
                            MicCaptureStart();
                        }
                    }
                    if (ForceMicCaptureCount == 0)
                    {
                        bForceMicCapture = false;
                    }
                }
                else
                {
                    // A negative count cancels the countdown. The microphone stops only if it was
                    // forced open and is not in use by VOX or a talk.
                    if (ForceMicCaptureCount < 0)
                    {
                        ForceMicCaptureCount = 0;
                        if (!IsVox() && !sessionManager.IsTalk() && bForceMicCapture == true)
                        {
                            DBG.MSG($"CDispatcher.On1secIntervalTimer - MicCaptureStop !!!!!\n");
                            MicCaptureStop();
                        }
                        bForceMicCapture = false;
                    }

                    IVoicePlayerService voicePlayerService = DependencyService.Get<IVoicePlayerService>();
                    bool isWiredHeadPhone = voicePlayerService.HeadphonesPluggedIn();
                    // A headphone change re-routes audio. Unplugging also stops VOX, because IsVox
                    // requires wired headphones.
                    if (this.isWiredHeadPhone != isWiredHeadPhone)
                    {
                        this.isWiredHeadPhone = isWiredHeadPhone;
                        EnableSpeakerphone(isSpeakerphone, outputMode);
                        if (!isWiredHeadPhone)
                        {
                            VoxStop();
                        }
                        DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.HeadphoneStatChange));
                    }
                    else
                    {
                        // With no headphone change, the routing mode is rechecked and VOX capture
                        // is restarted if it had stopped.
                        if (UpdateModeCommunication())
                        {
                            EnableSpeakerphone(this.isSpeakerphone, this.outputMode);
                        }
                        if (IsVox() && !IsMicCapturing())
                        {
                            VoxStart();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DBG.MSG($"{ex.Message}\n");
            }
        }

        // 送信処理
        public void MessageSend(string message, CCallInfo cCallInfo)
        {
            if (isTxInhibit)
            {
                DBG.MSG("CDispatcher.MessageSend - tx_inhibit is on\n");
                BeepOutput(TxInhibitErrorBeep, otherBeepLevel);
                return;
            }

            GetTacRespCallInfo().TacResp = CCallInfo.RespInfos.None;
            sessionManager.SetSendCallInfo(cCallInfo);
            // The session's version of the send call is copied back into cCallInfo, which then
            // goes into every packet and the history entry.
            sessionManager.GetSendCallInfo().CopyTo(cCallInfo);

            if (isSendTac && cCallInfo.CallType == CCallInfo.CallTypes.Individual)
            {
                DBG.MSG("Data TAC REQ ON\n");
                sessionManager.SetTacReq(true);
                sessionManager.SetMsgReq(true);
            }
            cCallInfo.TacReq = sessionManager.IsTacReq();

            // Each copy is a separate data packet that leaves at the 100 ms data rate.
            for (int count = 0; count < messageSendCount; count++)
            {
                var packet = new CPacket();
                packet.SetCallInfo(cCallInfo);
                packet.SetRssi(this.networkRssi, this.networkType);
                packet.SetMessage(message);
                packet.SetMessageHeader();
                lock (this.dataPacketQueueLock)
                {
                    this.dataPacketQueue.Enqueue(packet);
                }
            }
            cCallInfo.SetMessage(message);
            this.sendMsgHistory.AddEntry(cCallInfo);
            this.DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.SendMessage, cCallInfo));
            this.sessionManager.SetSendCallInfo(null);
        }

        /// <summary>ネットワーク送信キューの設定</summary>
        private void VoiceSend()
        {
            Queue<CPacket> voicePacketProcQueue = new Queue<CPacket>();
            lock (this.voicePacketQueueLock)
            {
                if (this.voicePacketQueue.Count > 0)
                {
                    voicePacketProcQueue.Enqueue(this.voicePacketQueue.Dequeue());
                }
            }

            while (voicePacketProcQueue.Count > 0)
            {
                lock (this.sendPacketQueueLock)
                {
                    this.sendPacketQueue.Enqueue(voicePacketProcQueue.Dequeue());
                }
                packetSendTaskEvent.Set();
            }
        }

        /// <summary>
        /// VoIP送信データをADSへ送信する
        /// </summary>
        private void PacketSendTask()
        {
            DBG.MSG("CDispatcher.PacketSendTask - START\n");

            Queue<CPacket> procQueue = new Queue<CPacket>();
            WaitHandle[] waitHandles = new WaitHandle[2] { this.taskStopEvent, packetSendTaskEvent };
            while (this.isRunning)
            {
                if(WaitHandle.WaitAny(waitHandles) == 0)
                {
                    break;
                }

                try
                {
                    lock (this.sendPacketQueueLock)
                    {
                        while (this.sendPacketQueue.Count > 0)
                        {
                            procQueue.Enqueue(sendPacketQueue.Dequeue());
                        }
                    }
                }
                catch (Exception e)
                {
                    DBG.MSG("CDispatcher.PacketSendTask Queue - Exception: {0}\n", e.Message);
                    continue;
                }

                try
                {
                    while (procQueue.Count > 0)
                    {
                        CPacket pkt = procQueue.Dequeue();
                        byte[] bytes = pkt.GetPacket();
                        this.networkSocket.Send(bytes);
                    }
                }
                catch (Exception e)
                {
                    DBG.MSG("CDispatcher.PacketSendTask - Exception: {0}\n", e.Message);
                }
            }

            DBG.MSG("CDispatcher.PacketSendTask - END\n");
        }

        /// <summary>
        /// Each pass puts leftover bytes before newly received bytes, builds packets from them, and
        /// stores any incomplete tail for the next pass. It then handles each packet. An exception
        /// in one packet is logged and the next packet is still processed.
        /// </summary>
        private void PacketReceiveTask()
        {
            try
            {
                DBG.MSG("CDispatcher.PacketReceiveTask - START\n");

                CCallInfo recvCallInfo = new CCallInfo();
                Queue<byte[]> procQueue = new Queue<byte[]>();
                Queue<CPacket> voicePacketProcQueue = new Queue<CPacket>();
                WaitHandle[] waitHandles = new WaitHandle[2] { taskStopEvent, packetRecvTaskEvent };
                int delayMs = 0;

                while (this.isRunning)
                {
                    if (WaitHandle.WaitAny(waitHandles) == 0)
                    {
                        break;
                    }

                    lock (this.remineRecvPacketQueueLock)
                    {
                        while (this.remineRecvPacketQueue.Count > 0)
                        {
                            procQueue.Enqueue(remineRecvPacketQueue.Dequeue());
                        }
                    }

                    lock (this.recvPacketQueueLock)
                    {
                        while (this.recvPacketQueue.Count > 0)
                        {
                            procQueue.Enqueue(recvPacketQueue.Dequeue());
                        }
                    }

                    // Complete packets move to voicePacketProcQueue and the remaining bytes stay
                    // in procQueue.
                    CPacket.BufferQueueToPacketQueue(procQueue, voicePacketProcQueue);
                    lock (this.remineRecvPacketQueueLock)
                    {
                        while (procQueue.Count > 0)
                        {
                            remineRecvPacketQueue.Enqueue(procQueue.Dequeue());
                        }
                    }

                    while (voicePacketProcQueue.Count > 0)
                    {
                        try
                        {
                            CPacket packet;
                            packet = voicePacketProcQueue.Dequeue();
                            // ADSからのデータを解析
                            packet.Parse();

                            // Remote-control packets are answered and skip all normal voice and
                            // message handling.
                            if (ExcuteRemoteControl(packet.remoteControlType))
                            {
                                // リモートコントロールは、通常受信オーバーレイ表示と受信音声処理をしない
                            }
                            else
                            {
                                byte[] voice = packet.GetVoice();
                                string text = packet.GetMessage();

                                // A nonempty auth response updates authorization and stops the
                                // response timer. A failed auth while a token exists also blanks
                                // the token, resets registration and raises a login failure.
                                if (packet.authResp != "")
                                {
                                    DBG.INFO("CDispatcher.PacketReceiveTask - authResp = " + packet.authResp);
                                    // 登録済みでログイン失敗となった場合は初期化
                                    if (cfgClient.authToken != "" && !packet.authSuccessed)
                                    {
                                        cfgClient.ScrambleToken = "";
                                        this.registManager.Reset();
                                        this.cfgClient.RaiseLoginFailure();
                                    }
                                    this.registManager.SetAuthorized(packet.authSuccessed);
                                    this.registManager.StopRequestSendTimer();
                                }

                                if (packet.RegistResp)
                                {
                                    // 登録済みになった場合 前回と一緒だったことをUIに出す
                                    this.registManager.Registered();
                                }

                                packet.GetCallInfo().CopyTo(recvCallInfo);
                                // Group calls take their priority from the ID list entry of the
                                // destination group.
                                if (recvCallInfo.CallType == CCallInfo.CallTypes.Group)
                                {
                                    recvCallInfo.GroupPrio = GetProvIdList().IsPriority(recvCallInfo.DstID);
                                }

                                // A data response is treated as a TAC response when no TAC
                                // response is present.
                                if (recvCallInfo.TacResp == CCallInfo.RespInfos.None && recvCallInfo.DataResp != CCallInfo.RespInfos.None)
                                {
                                    recvCallInfo.TacResp = recvCallInfo.DataResp;
                                }

                                // A response that does not belong to this device's send call is
                                // cleared. A repeat of the same response for the same call within
                                // 5000 ms is also cleared. Otherwise the response is remembered
                                // and the timestamp refreshed.
                                if (IsUnknownTacResp(recvCallInfo))
                                {
                                    recvCallInfo.TacResp = CCallInfo.RespInfos.None;
                                }
                                else if (recvCallInfo.TacResp != CCallInfo.RespInfos.None && GetTacRespCallInfo().IsSameCall(recvCallInfo) && recvCallInfo.TacResp == GetTacRespCallInfo().TacResp && GetTacRespCallInfo().GetElapsedTime() < 5000)
                                {
                                    recvCallInfo.TacResp = CCallInfo.RespInfos.None;
                                }
                                else
                                {
                                    recvCallInfo.CopyTo(GetTacRespCallInfo());
                                }
                                GetTacRespCallInfo().UpdateLastTime();

                                if (outputMode == CSettings.OutputMode.auto)
                                {
                                    delayMs = outputDelay;
                                }

                                // On Ok, a message request raises MsgOk and a TAC request raises
                                // TacOk only for its first response; the request flags then end.
                                if (recvCallInfo.TacResp == CCallInfo.RespInfos.Ok)
                                {
                                    if (sessionManager.IsMsgReq())
                                    {
                                        BeepOutput(TacOkBeep, otherBeepLevel, delayMs);
                                        DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.MsgOk));
                                    }
                                    else if (sessionManager.IsTacReq())
                                    {
                                        // TAC応答
                                        DBG.MSG("TAC REQ OFF1\n");
                                        if (!sessionManager.IsTacResp())
                                        {
                                            BeepOutput(TacOkBeep, otherBeepLevel, delayMs);
                                            DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.TacOk));
                                        }
                                    }
                                    sessionManager.SetTacResp(true);
                                    sessionManager.SetTacReq(false);
                                    sessionManager.SetMsgReq(false);
                                }
                                else if (recvCallInfo.TacResp == CCallInfo.RespInfos.Busy)
                                {
                                    DBG.MSG("TAC REQ BUSY\n");
                                    if (sessionManager.IsTacReq() || sessionManager.IsMsgReq())
                                    {
                                        // TAC BUSY
                                        DBG.MSG("TAC REQ OFF1-1\n");
                                        BeepOutput(TacNgBeep, otherBeepLevel, delayMs);
                                        if (sessionManager.IsMsgReq())
                                        {
                                            DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.MsgBusy));
                                        }
                                        else
                                        {
                                            DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.TacBusy));
                                        }
                                        sessionManager.SetTacResp(false);
                                        sessionManager.SetTacReq(false);
                                        sessionManager.SetMsgReq(false);
                                    }
                                }

                                // An incoming TAC request for the call this device is sending,
                                // while PTT is held and the phone is idle, is answered inside the
                                // next outgoing voice packets. Otherwise a data reply is sent to
                                // the caller: Busy when the phone is in use or talkback rejects
                                // the call, and Ok otherwise.
                                if (recvCallInfo.TacReq)
                                {
                                    IPhoneStateService phoneStateService = DependencyService.Get<IPhoneStateService>();
                                    DalbezaPhoneState state = phoneStateService.GetCurrentState();
                                    if (state == DalbezaPhoneState.Idle && IsPttPush() && sessionManager.IsSending() && sessionManager.GetSendCallInfo().IsSameCall(recvCallInfo))
                                    {
                                        if (text != null)
                                        {
                                            this.dataRespVoiceSend++;
                                        }
                                        else
                                        {
                                            this.tacRespVoiceSend++;
                                        }
                                    }
                                    else
                                    {
                                        var replyPacket = new CPacket();
                                        var reply = new CCallInfo();
                                        GetDestCurrentCallInfo().CopyTo(reply);
                                        if (state != DalbezaPhoneState.Idle)
                                        {
                                            reply.TacResp = CCallInfo.RespInfos.Busy;
                                        }
                                        else if (sessionManager.IsTalkbackCallingReject(recvCallInfo))
                                        {
                                            reply.TacResp = CCallInfo.RespInfos.Busy;
                                        }
                                        else
                                        {
                                            reply.TacResp = CCallInfo.RespInfos.Ok;
                                        }
                                        DBG.MSG("CDispatcher.PacketReceiveTask - tacResp={0} \n", reply.TacResp);
                                        reply.CallType = recvCallInfo.CallType;
                                        reply.DstID = recvCallInfo.SrcID;
                                        reply.TelNumber = recvCallInfo.TelNumber;
                                        reply.TacReq = false;

                                        replyPacket.SetCallInfo(reply);
                                        if (text != null)
                                        {
                                            replyPacket.SetMessageHeader();
                                        }
                                        else
                                        {
                                            replyPacket.SetHeader();
                                        }
                                        lock (this.dataPacketQueueLock)
                                        {
                                            this.dataPacketQueue.Enqueue(replyPacket);
                                        }
                                    }
                                }

                                /* Clear down受信 */
                                if (recvCallInfo.Clr)
                                {
                                    DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.ClearDown, recvCallInfo));
                                    this.sessionManager.SetRecvClearDown(true);
                                    if (IsVox())
                                    {
                                        this.voxOperationProhibited = true;
                                    }
                                }
                                else if (voice != null)
                                {
                                    if (voiceRecorder.IsPlaying())
                                    {
                                        voiceRecorder.PlayStop();
                                    }
                                    if (this.sessionManager.SetRecvCallInfo(recvCallInfo))
                                    {
                                        sessionManager.SetRecvClearDown(false);

                                        /*音声データをCVoice配列に変換してスピーカーへ出力キュー。振幅ランキングもそのまま*/
                                        CVoice newVoice = new CVoice();
                                        newVoice.Set(voice, 0, voice.Length, voiceType);

                                        /*受信中音声は全て記録*/
                                        if (voiceRecorder.IsRecording())
                                        {
                                            voiceRecorder.Record(newVoice);
                                        }

                                        recvCallInfo.CopyTo(GetRecvVoiceCallInfo());
                                        GetRecvVoiceCallInfo().UpdateLastTime();

                                        lock (this.speakerOutputQueueLock)
                                        {
                                            this.speakerOutputQueue.Enqueue(newVoice);
                                        }
                                    }
                                }
                                else if (text != null)
                                {
                                    if (recvCallInfo.IsSameCall(GetRecvMsgCallInfo()) && (text == GetRecvMsgCallInfo().GetMessage()) && GetRecvMsgCallInfo().GetElapsedTime() < 5000)
                                    {
                                        DBG.MSG("CDispatcher.PacketReceiveTask - Reject Same Message\n");
                                        GetRecvMsgCallInfo().UpdateLastTime();
                                    }
                                    else
                                    {
                                        recvCallInfo.SetMessage(text);
                                        if (this.sessionManager.SetRecvCallInfo(recvCallInfo))
                                        {
                                            sessionManager.SetRecvClearDown(false);
                                            recvCallInfo.CopyTo(GetRecvMsgCallInfo());
                                            GetRecvMsgCallInfo().UpdateLastTime();
                                            recvMsgHistory.AddEntry(recvCallInfo);
                                            MessageVibrateOutput();
                                            BeepOutput(messageBeepType, messageBeepLevel);
                                            DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.RecvMessage, recvCallInfo));
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // 1 パケットの処理に失敗しても、受信は続ける
                            DBG.MSG("CDispatcher.PacketReceiveTask - Packet exception: {0}\n", e.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DBG.MSG("CDispatcher.PacketReceiveTask - Exception: {0}\n", e.Message);
            }

            DBG.MSG("CDispatcher.PacketReceiveTask - END\n");
        }

        /// <summary>
        /// True only after registManager reports a completed registration.
        /// </summary>
        public bool IsRegist()
        {
            bool result = false;

            if (!registManager.IsRegistered())
            {
                return result;
            }

            result = true;
            return result;
        }

        public void RegistReset()
        {
            this.registManager.Reset();
        }

        /// <summary>
        /// Requests TAC only when TAC is enabled and the destination is Individual or Tel. If a
        /// call from that destination has already been received, the response is marked as received
        /// at once.
        /// </summary>
        private bool IsSendTacReq()
        {
            bool result = false;

            // Tacを利用する、相手先がインディビジュアルコールかTELコールである
            if (this.isSendTac)
            {
                if (GetDestCurrentCallInfo().CallType == CCallInfo.CallTypes.Individual || GetDestCurrentCallInfo().CallType == CCallInfo.CallTypes.Tel)
                {
                    result = true;

                    // TAC 受信後を受信応答とする
                    if (sessionManager.GetRecvCallInfo().GetElapsedTime() != 0 && sessionManager.GetRecvCallInfo().GetElapsedTime() > 0)
                    {
                        if (GetDestCurrentCallInfo().CallType == CCallInfo.CallTypes.Individual && sessionManager.GetRecvCallInfo().CallType == CCallInfo.CallTypes.Individual)
                        {
                            if (sessionManager.GetRecvCallInfo().SrcID == GetDestCurrentCallInfo().DstID)
                            {
                                sessionManager.SetTacResp(true);
                            }
                        }
                        else if (GetDestCurrentCallInfo().CallType == CCallInfo.CallTypes.Tel && sessionManager.GetRecvCallInfo().CallType == CCallInfo.CallTypes.Tel)
                        {
                            if (sessionManager.GetRecvCallInfo().TelNumber == GetDestCurrentCallInfo().TelNumber)
                            {
                                sessionManager.SetTacResp(true);
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>Beep出力</summary>
        /// <param name="type"></param>
        private void BeepOutput(CBeep.Type type, double gain = 1.0, int delay = 0)
        {
            byte[] data = CBeep.GetBytes(type);
            if (data == null)
            {
                DBG.MSG("CDispatcher.BeepOutput - wave not found {0}\n", type);
                return;
            }
            data = CVoice.ApplyGain(data, gain);
            BeepOutput(data, delay);
        }

        /// <summary>Beep出力</summary>
        /// <param name="bytes"></param>
        private void BeepOutput(byte[] bytes, int delay = 0)
        {
            lock (this.beepOutputQueueLock)
            {
                this.beepOutputQueue.Clear();
            }

            if (bytes != null)
            {
                {
                    int delayBlocks = delay / hrTimerInterval;
                    for (int i = 0; i < delayBlocks; i++)
                    {
                        CVoice newVoice = new CVoice();
                        newVoice.Set(new byte[this.voiceSize], 0, this.voiceSize, CVoice.Type.Pcm);
                        lock (this.beepOutputQueueLock)
                        {
                            this.beepOutputQueue.Enqueue(newVoice);
                        }
                    }
                }

                for (int i = 0; i < (bytes.Length / this.voiceSize); i++)
                {
                    CVoice newVoice = new CVoice();
                    newVoice.Set(bytes, this.voiceSize * i, this.voiceSize, CVoice.Type.Pcm);
                    lock (this.beepOutputQueueLock)
                    {
                        this.beepOutputQueue.Enqueue(newVoice);
                    }
                }

                int remind = bytes.Length % this.voiceSize;
                if (remind != 0)
                {
                    byte[] newBytes = new byte[this.voiceSize];
                    Buffer.BlockCopy(bytes, (bytes.Length - remind), newBytes, 0, remind);
                    CVoice newVoice = new CVoice();
                    newVoice.Set(newBytes, 0, this.voiceSize, CVoice.Type.Pcm);
                    lock (this.beepOutputQueueLock)
                    {
                        this.beepOutputQueue.Enqueue(newVoice);
                    }
                }
            }
        }

        public void CallInitVibrateOutput()
        {
            VibrateOutput(callInitVibPatternType);
        }

        public void MessageVibrateOutput()
        {
            VibrateOutput(messageVibPatternType);
        }

        /// <summary>
        /// Vibrates only when silent mode is off and the phone is idle.
        /// </summary>
        public void VibrateOutput(CVibrate.Type type)
        {

            if (!silentMode)
            {
                IPhoneStateService phoneStateService = DependencyService.Get<IPhoneStateService>();
                DalbezaPhoneState state = phoneStateService.GetCurrentState();
                if (state != DalbezaPhoneState.Idle)
                {
                    DBG.MSG($"CDispatcher.VibrateOutput - skip vibration. phone status is {state}.\n");
                    return;
                }
                vibrate.Vibrate(type);
            }
        }

        /// <summary>端末の音声出力を実施</summary>
        /// <param name="voice"></param>
        /// <returns></returns>
        private int AudioPlayerOutput(CVoice voice)
        {
            int result = 0;

            try
            {
                IPhoneStateService phoneStateService = DependencyService.Get<IPhoneStateService>();
                DalbezaPhoneState state = phoneStateService.GetCurrentState();
                if (state != DalbezaPhoneState.Idle)
                {
                    DBG.MSG($"CDispatcher.AudioPlayerOutput - skip voice. phone status is {state}.\n");
                    return result;
                }

                if (silentMode)
                {
                    voice.Clear();
                }

                if (muteStartTime > 0)
                {
                    if ((timerSw.ElapsedMilliseconds - muteStartTime) < muteTime)
                    {
                        voice.Clear();
                    }
                    else
                    {
                        muteStartTime = 0;
                    }
                }

                var playerService = DependencyService.Get<IVoicePlayerService>();

                byte[] _voice = voice.Get(CVoice.Type.Pcm, 1.0);
                result = playerService.Write(_voice, _voice.Length);

                if (isEcoCanceler)
                {
                    webRtcFilter.RegisterFramePlayed(_voice);
                }
            }
            catch (Exception e)
            {
                DBG.MSG("CDispatcher.AudioPlayerOutput - Exception: {0}\n", e.Message);
            }
            return result;
        }

        /// <summary>
        /// スピーカーからの音声出力
        /// </summary>
        private void SpeakerOutputTask()
        {
            DBG.MSG("CDispatcher.SpeakerOutputTask - START\n");

            CVoice sndVoice;
            CVoice beepVoice;
            CVoice voxVoice;
            CVoice mixVoice = new CVoice();
            Queue<CVoice> voxProcQueue = new Queue<CVoice>();
            WaitHandle[] waitHandles = new WaitHandle[2] { this.taskStopEvent, speakerTaskEvent };
            bool retry = false;

            mixVoice.Set(new byte[this.voiceSize], 0, this.voiceSize, CVoice.Type.Pcm);
            while (this.isRunning)
            {
                try
                {
                    if(WaitHandle.WaitAny(waitHandles) == 0)
                    {
                        break;
                    }

                    // After a silent write over Bluetooth that the player accepted, the next wake
                    // is skipped, so idle Bluetooth output is written on alternate ticks.
                    if (retry)
                    {
                        // outputを止める
                        retry = false;
                        continue;
                    }

                    sndVoice = null;
                    beepVoice = null;
                    voxVoice = null;

                    lock (this.speakerOutputQueueLock)
                    {
                        // Blocks beyond speakerBufferingLimit are dropped from the front,
                        // discarding the oldest audio.
                        while (this.speakerOutputQueue.Count > this.speakerBufferingLimit)
                        {
                            this.speakerOutputQueue.Dequeue();
                        }
                        if (this.speakerOutputQueue.Count > 0)
                        {
                            sndVoice = this.speakerOutputQueue.Dequeue();
                        }
                    }

                    if (sndVoice != null)
                    {
                        double newLevel = sndVoice.GetLevel();
                        if (newLevel > this.speakerLevelPercent)
                        {
                            this.speakerLevelPercent = newLevel;
                        }
                    }

                    lock (beepOutputQueueLock)
                    {
                        if (beepOutputQueue.Count > 0)
                        {
                            beepVoice = beepOutputQueue.Dequeue();
                        }
                    }

                    if (voiceRecorder.IsPlaying())
                    {
                        byte[] voxBuf = new byte[this.voiceSize];
                        try
                        {
                            if (voiceRecorder.Play(voxBuf, voxBuf.Length))
                            {
                                voxVoice = new CVoice();
                                voxVoice.Set(voxBuf, 0, voxBuf.Length, CVoice.Type.Pcm);
                            }
                            else
                            {
                                voiceRecorder.PlayStop();
                            }
                        }
                        catch (Exception e)
                        {
                            DBG.MSG("CDispatcher.SpeakerOutputTask - voiceRecorder.Play Exception: {0}\n", e.Message);
                        }
                    }

                    if ((sndVoice != null) || (beepVoice != null) || (voxVoice != null))
                    {
                        double adjust = 1.0;
                        mixVoice.Clear();
                        // Received voice gain is doubled on the matching device model while
                        // communication mode is off.
                        if(!isModeInCommunication && string.Compare(Xamarin.Essentials.DeviceInfo.Model, "KC-S702", true) == 0)
                        {
                            adjust = 2.0;
                        }
                        try
                        {
                            mixVoice.Mix(sndVoice, this.voiceVolume*adjust, beepVoice, 1, voxVoice, 1.0, null, 1.0, null, 1.0);
                        }
                        catch (Exception e)
                        {
                            DBG.MSG("CDispatcher.SpeakerOutputTask - mixVoice.Mix Exception: {0}\n", e.Message);
                        }
                        // A return value below 2 re-signals the task at once, so another block can
                        // be written without waiting for the next tick.
                        if (this.AudioPlayerOutput(mixVoice) < 2)
                        {
                            /*書き込み量に余裕がある時はすぐに処理を行う*/
                            speakerTaskEvent.Set();
                        }

                        this.LastSpeakerTime = this.timerSw.ElapsedMilliseconds;
                    }
                    else
                    {
                        // For 1000 ms after the last real audio, silent blocks keep being written.
                        if ((this.timerSw.ElapsedMilliseconds - this.LastSpeakerTime) < 1000)
                        {
                            mixVoice.Clear();
                            AudioPlayerOutput(mixVoice);
                        }
                        else if (this.dummySpeakerOut > 0)
                        {
                            mixVoice.Clear();
                            AudioPlayerOutput(mixVoice);
                        }
                        else if (DependencyService.Get<IVoicePlayerService>().IsBluetoothConnected())
                        {
                            mixVoice.Clear();
                            if (AudioPlayerOutput(mixVoice) > 0)
                            {
                                retry = true;
                            }
                        }
                    }
                    // dummySpeakerOut counts down once per wake, whether or not audio was written.
                    if (this.dummySpeakerOut > 0)
                    {
                        this.dummySpeakerOut--;
                    }
                }
                catch (Exception e)
                {
                    DBG.MSG("CDispatcher.SpeakerOutputTask - Exception: {0}\n", e.Message);
                }
            }

            DBG.MSG("CDispatcher.SpeakerOutputTask - END\n");
        }

        /// <summary>
        /// Keeps the last 50 block averages; at 40 ms per block that is a 2-second mean.
        /// </summary>
        private void SetAverageData(int avg)
        {
            voiceAvgList.Add(avg);
            if (voiceAvgList.Count > 50)
            {
                voiceAvgList.RemoveAt(0);
            }
            voxLevelAvg2sec = voiceAvgList.Average();
        }

        /// <summary>
        /// 通話マイク入力処理
        /// </summary>
        private void MicInputTask()
        {
            DBG.MSG("CDispatcher.MicInputTask - START\n");

            CVoice rcvVoice;
            CVoice micVoice;

            CVoice hpfVoice = new CVoice();
            byte[] bPcm;
            byte[] bySoundBuff = new byte[this.voiceSize];

            double level;

            Queue<CVoice> procQueue = new Queue<CVoice>();
            Queue<CVoice> delayVoiceQueue = new Queue<CVoice>();
            Queue<CVoice> micVoiceQueue = new Queue<CVoice>();


            WaitHandle[] waitHandles = new WaitHandle[2] { this.taskStopEvent, this.micTaskEvent };

            bool voxOn = false;
            bool voxOnNew = false;

            while (this.isRunning)
            {
                if (WaitHandle.WaitAny(waitHandles) == 0)
                {
                    break;
                }

                /*音声データを全て取り出す*/
                lock (this.micInputQueueLock)
                {
                    while (this.micInputQueue.Count > 0)
                    {
                        procQueue.Enqueue(this.micInputQueue.Dequeue());
                    }
                }

                IPhoneStateService phoneStateService = DependencyService.Get<IPhoneStateService>();
                DalbezaPhoneState state = phoneStateService.GetCurrentState();
                // During a TOT penalty, forced capture or a phone call, all queued audio is
                // discarded and VOX is reported off. A penalty in VOX mode also blocks VOX until
                // the speaker pauses.
                if (isTotPenaltyEnable || bForceMicCapture || state != DalbezaPhoneState.Idle)
                {
                    procQueue.Clear();
                    micVoiceQueue.Clear();
                    delayVoiceQueue.Clear();
                    this.soundCount = 0;

                    // Vox検知通知
                    if (voxOn)
                    {
                        // Vox Off
                        DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.VoxOff));
                        voxOn = false;
                    }

                    if (IsVox() && isTotPenaltyEnable == true)
                    {
                        /* VOXの場合音声をクリアするので再度VOX検知するにはVOXレベルに一定時間戻す必要である。。事前にチェックして送信できないようにしておきたい */
                        voxOperationProhibited = true;
                    }
                }

                try
                {
                    CVoice retVoice;
                    while(procQueue.Count>0)
                    {
                        rcvVoice = procQueue.Dequeue();
                        // Delay line of 15 blocks (600 ms). retVoice is the block from 15 blocks
                        // earlier, or silence while the line is filling.
                        if (delayVoiceQueue.Count >= 15)
                        {
                            retVoice = delayVoiceQueue.Dequeue();
                            delayVoiceQueue.Enqueue(rcvVoice);
                        }
                        else
                        {
                            CVoice blankVoice = new CVoice();
                            blankVoice.Set(new byte[this.voiceSize], 0, this.voiceSize, CVoice.Type.Pcm);
                            delayVoiceQueue.Enqueue(blankVoice);
                            retVoice = blankVoice;
                        }
                        // The copy made with gain 10 is used only for filtering and level
                        // detection, not for sending.
                        bPcm = rcvVoice.Get(CVoice.Type.Pcm, 10);

                        Array.Clear(bySoundBuff, 0, voiceSize);
                        bySoundBuff = CVoice.Hpf(bPcm);
                        bySoundBuff = CVoice.Lpf(bySoundBuff);

                        hpfVoice.Set(bySoundBuff, 0, bPcm.Length, CVoice.Type.Pcm);

                        /*ログ用のみ*/
                        this.voxLevelHpfAvg = (int)hpfVoice.GetAverage();

                        /* Averageデータアップデート */
                        SetAverageData((int)hpfVoice.GetAverage());

                        if (IsVox())
                        {
                            // VOX starts queueing delayed blocks after more than 25 blocks in a
                            // row above the threshold, which is more than 1 second at 40 ms per
                            // block. A single block below the threshold resets the count.
                            voxOnNew = this.voxLevelHpfAvg > this.GetVoxThresh();
                            if (voxOnNew)
                            {
                                /*10ms音声が入っていた時に出力キューに入れ始める、送信開始は250ms経過した時*/
                                if (this.soundCount > 25)
                                {
                                    /*出力キューにスタックし始めるときに遡って10ms分渡さないと頭が落ちるから*/
                                    micVoiceQueue.Enqueue(retVoice);
                                    /* Vox通知 */
                                    if (voxOn != voxOnNew)
                                    {
                                        if (voxOnNew && !voxOperationProhibited)
                                        {
                                            // Vox On
                                            DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.VoxOn));
                                        }
                                        voxOn = voxOnNew;
                                    }
                                }
                                this.soundCount++;
                            }
                            else
                            {
                                this.soundCount = 0;
                                voxOperationProhibited = false;
                                if (voxOn != voxOnNew)
                                {
                                    // Vox OFF
                                    DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.VoxOff));
                                    voxOn = voxOnNew;
                                }
                            }
                        }
                        else
                        {
                            // Without VOX, the current block is sent without delay.
                            micVoiceQueue.Enqueue(rcvVoice);
                            if (voxOn)
                            {
                                // Vox OFF, vox disabled
                                DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.VoxOff));
                            }
                            voxOn = false;
                        }
                    }
                    // In VOX mode blocks are sent only while PTT is flagged and VOX is not
                    // blocked.
                    if (IsVox() && (voxOperationProhibited==true || !IsPttPush()))
                    {
                        micVoiceQueue.Clear();
                    }

                    // For example, 9 queued blocks are trimmed to the newest 4.
                    while (micVoiceQueue.Count > micInputCountLimit)
                    {
                        DBG.MSG("OnMicInput - delete {0} -> {1}\n", micVoiceQueue.Count, micInputCountMin);
                        while (micVoiceQueue.Count > micInputCountMin)
                        {
                            micVoiceQueue.Dequeue();
                        }
                    }

                    while (micVoiceQueue.Count > 0)
                    {
                        micVoice = micVoiceQueue.Dequeue();

                        // The meter level includes the microphone gain and is clamped to 1.0.
                        level = (micVoice.GetLevel() * this.micVolume);
                        if (level > 1.0)
                        {
                            level = 1.0;
                        }

                        if (level > this.micLevelPercent)
                        {
                            this.micLevelPercent = level;
                        }

                        // The filter may return zero or more frames per write. Each frame of
                        // voiceSize / 2 samples is converted back to little-endian bytes and sent.
                        if (isEcoCanceler)
                        {
                            webRtcFilter.Write(micVoice.Get(CVoice.Type.Pcm, 1.0));
                            bool @continue;
                            do
                            {
                                var pcm = new short[voiceSize / 2];
                                if (webRtcFilter.Read(pcm, out @continue))
                                {
                                    var bytes = new byte[voiceSize];
                                    for (int i = 0; i < pcm.Length; ++i)
                                    {
                                        global::CyviLix.KBytes.SetByteInt16L(bytes, i * 2, pcm[i]);
                                    }
                                    micVoice.Set(bytes, 0, bytes.Length, CVoice.Type.Pcm);
                                    VoiceSendReq(sessionManager.GetSendCallInfo(), micVoice.Get(voiceType, this.micVolume));
                                }
                            } while (@continue);
                        }
                        else
                        {
                            VoiceSendReq(sessionManager.GetSendCallInfo(), micVoice.Get(voiceType, this.micVolume));
                        }
                    }
                }
                catch (Exception e)
                {
                    DBG.MSG("CDispatcher.MicInputTask - Exception: {0}\n", e.Message);
                }
            }

            DBG.MSG("CDispatcher.MicInputTask - END\n");
        }

        // VoiceSendReq
        // In:      baseCallInfo - 送信先、送信元IDを含む情報
        // In:      bytes - PCM音声
        // Out:     none
        // Return:  none
        // Description : VoIPパケット送信キューへ音声を送信する。
        private void VoiceSendReq(CCallInfo baseCallInfo, byte[] bytes)
        {
            // パケットの生成
            CPacket packet;
            CCallInfo callInfo = new CCallInfo();
            baseCallInfo.CopyTo(callInfo);
            callInfo.SeqNo = this.voiceSeqNum;
            this.voiceSeqNum++;

            // 65535から0に戻る際は0を飛ばし、1にする
            if (voiceSeqNum == 0)
            {
                voiceSeqNum = 1;
            }
            callInfo.TacReq = this.sessionManager.IsTacReq();
            callInfo.Clr = this.sessionManager.IsSendClearDown();
            if (tacRespVoiceSend > 0)
            {
                tacRespVoiceSend--;
                callInfo.TacResp = CCallInfo.RespInfos.Ok;
                DBG.MSG("CDispatcher.VoiceSendReq - tacResp={0} \n", callInfo.TacResp);
            }
            else if (dataRespVoiceSend > 0)
            {
                dataRespVoiceSend--;
                callInfo.DataResp = CCallInfo.RespInfos.Ok;
                DBG.MSG("CDispatcher.VoiceSendReq - DataResp={0} \n", callInfo.DataResp);
            }
            packet = new CPacket();
            packet.SetCallInfo(callInfo);

            packet.SetVoice(bytes, 0, bytes.Length);
            packet.SetRegistRequest(registVoiceSendCount > 0 || !registManager.IsRegistered());

            packet.SetRssi(this.networkRssi, this.networkType);
            packet.SetHeader();

            // The registration flag count shrinks once per packet built, even when the packet is
            // dropped below.
            if (registVoiceSendCount > 0)
            {
                --registVoiceSendCount;
            }

            // The send call's last-activity time is refreshed for every packet, including dropped
            // ones.
            sessionManager.GetSendCallInfo().UpdateLastTime();

            // While a higher-priority reception blocks sending, packets are dropped unless the
            // session reports clear down.
            if (noSend && !sessionManager.IsClearDown()) {
                return;
            }

            lock (this.voicePacketQueueLock)
            {
                this.voicePacketQueue.Enqueue(packet);
            }
        }

        /// <summary>
        /// Leaving idle sends a Tel clear down and allows the microphone notice to show again; with
        /// capture active it raises TelCalling. Returning to idle restarts the player, if it was
        /// running, and resets registration.
        /// </summary>
        private void OnPhoneStateEventChanged(object sender, DalbezaPhoneState state)
        {
            DBG.MSG("CDispatcher.OnPhoneStateEventChanged - state={0}\n", state);

            if (state != DalbezaPhoneState.Idle)
            {
                ClrDown();
                firstMicNotice = false;
            }

            if (state != DalbezaPhoneState.Idle && IsMicCapturing())
            {
                DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.TelCalling));
            }
            else if (state == DalbezaPhoneState.Idle && isVoicePlaying)
            {
                VoicePlayerStart(isSpeakerphone, isBluetoothHeadset);//Resume VoicePlayer
                registManager.Reset();
            }
        }

        public bool IsTalk()
        {
            return this.sessionManager.IsTalk();
        }

        private async Task<bool> LoginCommon(string server, string username, string password)
        {
            if (!server.StartsWith("https://"))
            {
                server = "https://" + server;
            }

            OnLoginProgress?.Invoke(this, true);
            bool result;
            if (password == null)
            {
                result = await cfgClient.LoginAsync(server, username);
            } else {
                result = await cfgClient.LoginAsync(server, username, password);
            }
            OnLoginProgress?.Invoke(this, false);

            if (result)
            {
                try
                {
                    await cfgClient.SaveToken();
                }
                catch (Exception e)
                {
                    DBG.MSG($"CDispatcher.LoginCommon - Exception: {e.Message}\n");
                }
            }

            return result;
        }

        public async Task<bool> LoginAsync(string server, string username)
        {
            return await LoginCommon(server, username, null);
        }

        public async Task<bool> LoginAsync(string server, string username, string password)
        {
            return await LoginCommon(server, username, password);
        }

        /// <summary>
        /// Blanks and saves the token, closes the connection, deletes provisioning, resets the
        /// talkgroup and clears all histories and recordings. onComplete runs even when a step
        /// throws.
        /// </summary>
        public async Task LogoutAsync(Func<int> onComplete)
        {
            var settings = App.Settings;
            cfgClient.ScrambleToken = "";
            try
            {
                await cfgClient.SaveToken();

                Close();
                DeleteProvDatas();
                settings.Set(CSettings.Name.talkgroup, "0", false);
                SetTalkgroup(0);
                GetsendHistory().ClearHistory();
                GetrecvHistory().ClearHistory();
                GetsendMsgHistory().ClearHistory();
                GetrecvMsgHistory().ClearHistory();
                GetsendTelHistory().ClearHistory();
                GetrecvTelHistory().ClearHistory();
                GetVoiceRecorder().RecordClear();

                DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.Logout));
            }
            catch (Exception e)
            {
                DBG.MSG($"CDispatcher.LogoutAsync - Exception {e.Message}\n");
            }
            finally
            {
                onComplete();
            }
        }

        /*****************************************
        * ログイン状態を取得
        *****************************************/
        public HttpStatusCode LoginStatus => this.cfgClient.loginStatus;
        /*****************************************
        * ログインに失敗しているか
        *****************************************/
        public bool IsLoginFailed => this.cfgClient.IsLoginFailed;
        /*****************************************
        * Provisioningに失敗しているか
        *****************************************/
        public bool IsProvisioningFailed => this.provFailed;
        /*****************************************
        * Provisioningの適用に失敗しているか
        *****************************************/
        public bool IsProvisioningApplyFailed => this.provApplyFailed;
        /*****************************************
        * Provisioning完了しているか
        *****************************************/
        public bool IsProvisioningFinished => this.provFinished;
        /*****************************************
        * 認証Tokenに失敗しているか
        *****************************************/
        public bool IsTokenFailed => this.cfgClient.authToken == "";

        /// <summary>
        /// True when a response does not belong to this device's send call, no message request is
        /// pending, and it is not a Tel response without a number.
        /// </summary>
        public bool IsUnknownTacResp(CCallInfo callInfo)
        {
            bool result = false;

            // 応答がある
            if (callInfo.TacResp != CCallInfo.RespInfos.None)
            {
                if (!sessionManager.GetSendCallInfo().IsSameCall(callInfo))
                {
                    if (sessionManager.IsMsgReq())
                    {
                        result = false;
                    }
                    else
                    {
                        if (callInfo.CallType == CCallInfo.CallTypes.Tel && string.IsNullOrEmpty(callInfo.TelNumber))
                        {
                            result = false;
                        }
                        else
                        {
                            result = true;
                        }
                    }
                }
            }
            return result;
        }

        /*****************************************
        * Provisioningの情報があること
        *****************************************/
        public bool HasValidProvisioningFiles => KFile.FileExists(provCfgName);

        public CCallInfo GetSessionRecvCallInfo()
        {
            return sessionManager.GetRecvCallInfo();
        }

        public CCallInfo GetSessionSendCallInfo()
        {
            return sessionManager.GetSendCallInfo();
        }

        private bool isReprovRunning = false;
        /// <summary>
        /// Runs at most once at a time. It stops the microphone, closes the connection and repeats
        /// the token login with the saved server and username; Open clears the guard again.
        /// </summary>
        private async void ReprovTask()
        {
            var settings = App.Settings;
            if (isReprovRunning == true) {
                return;
            }
            isReprovRunning = true;
            DBG.MSG("CDispatcher.ReprovTask - START\n");

            var cfgServer = (string)settings.Get(CSettings.Name.auth_server, false);
            var cfgUsername = (string)settings.Get(CSettings.Name.auth_username, false);
            MicCaptureStop();
            Close();

            await LoginAsync(cfgServer, cfgUsername);

            DBG.MSG("CDispatcher.ReprovTask - END\n");
        }

        /// <summary>
        /// Handles remote-control packets and returns true for Info, ReProv and Other. Info replies
        /// through the data queue. ReProv puts its OK reply straight into the send queue and wakes
        /// the send task instead of waiting for the 100 ms data tick, forces talkback to end, and
        /// starts ReprovTask.
        /// </summary>
        private bool ExcuteRemoteControl(CPacket.RemoteControlType type)
        {
            bool ret = false;
            if (type == CPacket.RemoteControlType.Info)
            {
                DBG.MSG("Remote control Info\n");

                // Info応答送信
                var packet = new CPacket();
                packet.SetRssi(this.networkRssi, this.networkType);
                packet.SetRemoteControlInfoHeader();
                lock (this.dataPacketQueueLock)
                {
                    this.dataPacketQueue.Enqueue(packet);
                }
                ret = true;
            }
            else if (type == CPacket.RemoteControlType.ReProv)
            {
                DBG.MSG("Remote control ReProv\n");

                // OK応答送信
                var packet = new CPacket();
                packet.SetRemoteControlRespHeader();
                lock (this.sendPacketQueueLock)
                {
                    this.sendPacketQueue.Enqueue(packet);
                }
                packetSendTaskEvent.Set();

                // Re-Prov開始
                DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.TalkbackEnd));
                this.sessionManager.setFlags_TalkbackForeceEnd();

                // Re-Provタスク開始
                if (isReprovRunning == false)
                {
                    Task.Run(() => ReprovTask());
                }
                ret = true;
            }
            else if (type == CPacket.RemoteControlType.Other)
            {
                // 認識不可
                DBG.MSG("Remote control Other\n");
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Acts only on a change: it clears the VOX block and starts or stops VOX capture.
        /// </summary>
        public void VoxSwEnable(bool sw)
        {
            if (isVoxSw != sw)
            {
                isVoxSw = sw;
                voxOperationProhibited = false;
                if (IsVox())
                {
                    VoxStart();
                }
                else
                {
                    VoxStop();
                }
            }
        }

        /// <summary>
        /// Converts decibels relative to a full scale of 32768 into an amplitude. For example, -6
        /// dB gives 32768 × 0.501, about 16423.
        /// </summary>
        public double Db2Pow(double level)
        {
            return 32768.0 * Math.Pow(10, level / 20);
        }

        /// <summary>
        /// Converts an amplitude into decibels relative to 32768. For example, 16384 gives about
        /// -6.02 dB, and 0 gives negative infinity.
        /// </summary>
        public double Pow2Db(double level)
        {
            return 20 * Math.Log10(Math.Abs(level) / 32768.0);
        }

        /// <summary>
        /// Clamps the threshold to 1 through 30000. A value at or outside the limits is saved to
        /// settings and VoxLevelSet is raised. For example, 0 becomes 1 and is saved, 50000 becomes
        /// 30000, and 500 is used without saving.
        /// </summary>
        public void VoxLevelChange(int level)
        {
            var settings = App.Settings;
            if (level <= minVoxLevel || level > maxVoxLevel)
            {
                if (level < minVoxLevel)
                {
                    level = minVoxLevel;
                }
                if (level > maxVoxLevel)
                {
                    level = maxVoxLevel;
                }
                settings.Set(CSettings.Name.vox_level, level.ToString(), false);
                DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.VoxLevelSet));
            }
            voxDetectThresh = level;
        }

        /// <summary>
        /// Sets the threshold to twice the 2-second average, for example 40.6 becomes 81, then
        /// saves and clamps it. Without active VOX it reports VoxAdjustFailed.
        /// </summary>
        public void VoxAdjust()
        {
            var settings = App.Settings;
            if (!IsVox())
            {
                DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.VoxAdjustFailed));
                return;
            }
            int thresh = (int)(voxLevelAvg2sec * 2);
            settings.Set(CSettings.Name.vox_level, thresh.ToString(), false);
            VoxLevelChange(thresh);
            DispatcherEventHandler?.Invoke(this, new CDispatcherEvent(CDispatcherEvent.Type.VoxAdjustComplete));
        }

        /// <summary>
        /// VOX counts as active only with the switch on and wired headphones plugged in.
        /// </summary>
        public bool IsVox()
        {
            IVoicePlayerService voicePlayerService = DependencyService.Get<IVoicePlayerService>();
            if (!isVoxSw)
            {
                return false;
            }
            if (!voicePlayerService.HeadphonesPluggedIn())
            {
                return false;
            }

            return true;
        }

        public bool IsInCommunication()
        {
            IVoicePlayerService voicePlayerService = DependencyService.Get<IVoicePlayerService>();
            return voicePlayerService.IsInCommunication();
        }

        /// <summary>
        /// Starts VOX capture only after registration and with the switch on. PTT is released first
        /// so VOX begins from a released state.
        /// </summary>
        public void VoxStart()
        {
            DBG.MSG($"VoxStart()\n");
            if (!IsRegist())
            {
                return;
            }
            if(!isVoxSw)
            {
                return;
            }

            PttRelease();
            if (IsMicCapturing())
            {
                return;
            }
            MicCaptureStart();
        }

        /// <summary>
        /// Releases PTT, stops capture and allows the microphone notice to show again.
        /// </summary>
        public void VoxStop()
        {
            DBG.MSG($"VoxStop()\n");
            PttRelease();
            MicCaptureStop();
            firstMicNotice = false;
        }

        public int GetVoxThresh()
        {
            return this.voxDetectThresh;
        }

        public void SetvoxOpProhibited(bool set)
        {
            this.voxOperationProhibited = set;
        }

        /// <summary>
        /// Does nothing for a null token. Otherwise it cancels, waits for the task, logs any
        /// exception, then disposes the token and sets both references to null so a second call
        /// does nothing.
        /// </summary>
        internal static void CancelAndWaitTask(ref CancellationTokenSource tokenSource,ref Task task)
        {
            if (tokenSource != null)
            {
                tokenSource.Cancel();
                try
                {
                    task?.Wait();
                }
                catch(Exception e)
                {
                    DBG.MSG($"CDispatcher.Close - Exception: {e.Message}");
                }
                task = null;
                tokenSource.Dispose();
                tokenSource = null;
            }
        }
    }
}
