// Stand-in for AndroidX (Core, LocalBroadcastManager, Media) and Google Play Services (Location, Tasks): the parts the app calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace AndroidX.Core.App
{
    public class NotificationCompat
    {
        public class Builder
        {
            readonly Notification notification = new Notification();
            public Builder(Context context, string channelId) { notification.ChannelId = channelId; }
            public Builder SetContentTitle(string title) { notification.Title = title; return this; }
            public Builder SetContentText(string text) { notification.Text = text; return this; }
            public Builder SetSmallIcon(int icon) { notification.SmallIcon = icon; return this; }
            public Builder SetContentIntent(PendingIntent intent) { notification.ContentIntent = intent; return this; }
            public Builder SetOngoing(bool ongoing) { notification.Ongoing = ongoing; return this; }
            /// <summary>
            /// The argument is ignored in this stub; AndroidX stores it as the default sound,
            /// vibration and light flags.
            /// </summary>
            public Builder SetDefaults(int defaults) => this;
            public Notification Build() => notification;
        }
    }

    public class NotificationManagerCompat
    {
        public static NotificationManagerCompat From(Context context) => new NotificationManagerCompat();
        public void Notify(int id, Notification notification) => Host.Notifications[id] = notification;
    }

    public static class ActivityCompat
    {
        // ホストの許可設定に従って答え、結果は UI スレッドで返す
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            var results = permissions.Select(p =>
            {
                lock (Host.Granted) { if (Host.GrantPermissions) Host.Granted.Add(p); return Host.Granted.Contains(p) ? Permission.Granted : Permission.Denied; }
            }).ToArray();
            Host.Post(() => activity.OnRequestPermissionsResult(requestCode, permissions, results));
        }

        public interface IOnRequestPermissionsResultCallback
        {
            void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults);
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission)
        {
            lock (Host.Granted) return Host.Granted.Contains(permission) ? Permission.Granted : Permission.Denied;
        }
    }
}

namespace AndroidX.LocalBroadcastManager.Content
{
    public class LocalBroadcastManager
    {
        static readonly LocalBroadcastManager instance = new LocalBroadcastManager();
        public static LocalBroadcastManager GetInstance(Context context) => instance;
        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => Broadcasts.Local.Register(receiver, filter);
        public bool SendBroadcast(Intent intent) { Broadcasts.Local.Send(intent); return true; }
    }
}

namespace AndroidX.Media.Session
{
    public class MediaButtonReceiver : BroadcastReceiver
    {
        /// <summary>
        /// This does nothing in the stub, whereas the AndroidX receiver passes media button intents
        /// on to the app's media service.
        /// </summary>
        public override void OnReceive(Context context, Intent intent) { }
    }
}

namespace Android.Gms.Tasks
{
    public interface IOnSuccessListener { void OnSuccess(Java.Lang.Object result); }
    public interface IOnFailureListener { void OnFailure(Java.Lang.Exception e); }

    // 即座に成功する Task
    public class Task : Java.Lang.Object
    {
        /// <summary>
        /// The listener is always called with a null result, posted to the UI thread; a Play
        /// Services task calls it only if the task succeeds, and passes its result.
        /// </summary>
        public Task AddOnSuccessListener(IOnSuccessListener listener) { Host.Post(() => listener.OnSuccess(null)); return this; }
        /// <summary>
        /// The listener is never called here, whereas a failing Play Services task would call it.
        /// </summary>
        public Task AddOnFailureListener(IOnFailureListener listener) => this;
    }
}

namespace Android.Gms.Location
{
    // 端末は動きを検出しないので、更新は届かない
    public class ActivityRecognitionClient : Java.Lang.Object
    {
        public ActivityRecognitionClient(Context context) { }
        public Android.Gms.Tasks.Task RequestActivityUpdates(long detectionIntervalMillis, PendingIntent callbackIntent) => new Android.Gms.Tasks.Task();
        public Android.Gms.Tasks.Task RemoveActivityUpdates(PendingIntent callbackIntent) => new Android.Gms.Tasks.Task();
    }

    public class ActivityRecognitionResult : Java.Lang.Object
    {
        const string Extra = "com.google.android.location.internal.EXTRA_ACTIVITY_RESULT";
        public IList<DetectedActivity> ProbableActivities { get; } = new List<DetectedActivity>();
        public static ActivityRecognitionResult ExtractResult(Intent intent) => intent.GetParcelableExtra(Extra) as ActivityRecognitionResult;
    }

    public class DetectedActivity : Java.Lang.Object
    {
        public const int InVehicle = 0, OnBicycle = 1, OnFoot = 2, Still = 3, Unknown = 4, Tilting = 5, Walking = 7, Running = 8;
        public int Type { get; internal set; }
        public int Confidence { get; internal set; }
    }
}
