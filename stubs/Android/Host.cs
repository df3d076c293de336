// Stand-in for the Android system's side: the hooks a console host or a test uses to play the user, the phone network
// and the device's sensors and keys.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using Android.Content;
using Android.OS;
using Android.Telephony;
using Android.Views;
using Xamarin.Essentials;

namespace Android.App
{
    public static class Host
    {
        static string micWav;
        internal static readonly PowerManager Power = new PowerManager();
        internal static readonly TelephonyManager Telephony = new TelephonyManager();
        /// <summary>アプリに許可された権限（設定画面で外すこともできる）</summary>
        public static readonly HashSet<string> Granted = new HashSet<string>();
        static readonly Dictionary<string, Java.Lang.Object> services = new Dictionary<string, Java.Lang.Object>
        {
            [Context.AudioService] = new Media.AudioManager(),
            [Context.BluetoothService] = new Bluetooth.BluetoothManager(),
            [Context.ConnectivityService] = new Net.ConnectivityManager(),
            [Context.LocationService] = new Locations.LocationManager(),
            [Context.NotificationService] = new NotificationManager(),
            [Context.PowerService] = Power,
            [Context.TelecomService] = new Telecom.TelecomManager(),
            [Context.TelephonyService] = Telephony,
            [Context.WifiService] = new Net.Wifi.WifiManager(),
        };

        /// <summary>アプリのデータフォルダ（Xamarin.Essentials.FileSystem.AppDataDirectory も同じ）</summary>
        public static string DataFolder
        {
            get => FileSystem.AppDataDirectory;
            set { Directory.CreateDirectory(value); FileSystem.AppDataDirectory = value; }
        }

        /// <summary>マイクに入る 8 kHz 16-bit モノラルの WAV。設定した時から実時間で読まれ、終われば無音</summary>
        public static string MicWav { get => micWav; set { Media.Microphone.Load(value); micWav = value; } }

        /// <summary>スピーカーから出た音を追記する WAV</summary>
        public static string SpeakerWav { get; set; }

        /// <summary>権限の要求（とバッテリー最適化の除外）にユーザーが許可で答えるか</summary>
        public static bool GrantPermissions { get; set; } = true;

        public static readonly List<AlertDialog> Dialogs = new List<AlertDialog>();
        public static readonly IDictionary<int, Notification> Notifications = new ConcurrentDictionary<int, Notification>();
        public static readonly List<Intent> StartedActivities = new List<Intent>();

        /// <summary>アクティビティを起動する（OnCreate、OnResume）</summary>
        public static Activity Launch(Type activityType)
        {
            var activity = (Activity)Activator.CreateInstance(activityType);
            activity.PerformCreate(null);
            if (!activity.IsFinishing) activity.PerformResume();
            return activity;
        }

        /// <summary>電話の状態（着信 Ringing、通話 Offhook、終話 Idle）。PHONE_STATE をブロードキャストする</summary>
        public static void PhoneCall(CallState state)
        {
            Telephony.CallStateForSubscription = state;
            var intent = new Intent("android.intent.action.PHONE_STATE");
            intent.PutExtra("state", state == CallState.Idle ? TelephonyManager.ExtraStateIdle : state == CallState.Ringing ? TelephonyManager.ExtraStateRinging : TelephonyManager.ExtraStateOffhook);
            Application.Context.SendBroadcast(intent);
        }

        /// <summary>端末の PTT キー（京セラの PTT_BUTTON ブロードキャスト）</summary>
        public static void PttKey(bool down)
        {
            var intent = new Intent("com.kyocera.intent.action.PTT_BUTTON");
            intent.Extras[Intent.ExtraKeyEvent] = new KeyEvent(down ? KeyEventActions.Down : KeyEventActions.Up, Keycode.Refresh);
            Application.Context.SendBroadcast(intent);
        }

        /// <summary>近接センサーの値（cm）。近い時に近接ウェイクロックが保持されていれば画面が消える</summary>
        public static float Proximity { get; set; } = 5f;
        public static bool ScreenOn => !(Proximity < 5f && Power.ProximityLockHeld);

        /// <summary>有線ヘッドセットが挿さっているか（VOX はこれがある時だけ動く）</summary>
        public static bool WiredHeadset { get; set; }

        /// <summary>GPS の位置</summary>
        public static void Location(double latitude, double longitude) => Geolocation.Source = () => new Xamarin.Essentials.Location(latitude, longitude);

        internal static Java.Lang.Object SystemService(string name) => services.TryGetValue(name, out var service) ? service : null;

        internal static void Post(Action action) => MainThread.BeginInvokeOnMainThread(action);

        // UI スレッドで実行して終わるまで待つ
        internal static void Run(Action action)
        {
            if (MainThread.IsMainThread) { action(); return; }
            ExceptionDispatchInfo error = null;
            using var done = new ManualResetEventSlim();
            Post(() => { try { action(); } catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); } finally { done.Set(); } });
            done.Wait();
            error?.Throw();
        }
    }
}
