// Stand-in for Mono.Android's Android.App: the application context, activity and service lifecycles driven by the host,
// notifications kept for the host to print, and dialogs shown to the host.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public class Application : Context
    {
        static Context context;
        public static Context Context => context ??= new Application();
    }

    public enum Result { Canceled = 0, Ok = -1 }

    public class Activity : Context
    {
        bool resumed, destroyed;
        public Window Window { get; } = new Window();
        public bool IsFinishing { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e) => false;
        public virtual bool OnKeyUp(Keycode keyCode, KeyEvent e) => false;
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

        // ホストが UI スレッドでライフサイクルを進める入口
        public void PerformCreate(Bundle savedInstanceState) => Host.Run(() => OnCreate(savedInstanceState));
        public void PerformResume() => Host.Run(() => { if (!resumed) { resumed = true; OnResume(); } });
        public void PerformPause() => Host.Run(() => { if (resumed) { resumed = false; OnPause(); } });
        public void PerformDestroy() => Host.Run(() => { if (!destroyed) { destroyed = true; PerformPause(); OnDestroy(); } });

        public void Finish() { IsFinishing = true; Host.Post(PerformDestroy); }
        /// <summary>
        /// The theme is ignored in this stub; Android applies the style resource to the activity.
        /// </summary>
        public void SetTheme(int resId) { }
        /// <summary>
        /// This is always true in the stub; Android returns true only after the user has denied the
        /// permission without choosing not to be asked again.
        /// </summary>
        public bool ShouldShowRequestPermissionRationale(string permission) => true;

        // 他のアプリ（設定画面）の答えはホストの許可設定に従う
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            StartActivity(intent);
            var ok = Host.GrantPermissions;
            if (ok && intent.Action == Provider.Settings.ActionRequestIgnoreBatteryOptimizations) Host.Power.IgnoringBatteryOptimizations = true;
            Host.Post(() => OnActivityResult(requestCode, ok ? Result.Ok : Result.Canceled, null));
        }
    }

    public enum StartCommandResult { Sticky = 1, NotSticky = 2 }

    [Flags]
    public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    public abstract class Service : Context
    {
        static readonly Dictionary<Type, Service> running = new Dictionary<Type, Service>();
        static int lastStartId;
        int foregroundId;

        public virtual void OnCreate() { }
        public virtual void OnDestroy() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public abstract IBinder OnBind(Intent intent);

        public void StartForeground(int id, Notification notification) { foregroundId = id; Host.Notifications[id] = notification; }
        public void StopForeground(bool removeNotification) { if (removeNotification) Host.Notifications.Remove(foregroundId); }
        public void StopSelf() => Host.Post(() => { if (running.Remove(GetType())) OnDestroy(); });

        // startService: 無ければ作って OnCreate、それから OnStartCommand（UI スレッドで）
        internal static void Deliver(Intent intent) => Host.Post(() =>
        {
            if (!running.TryGetValue(intent.Component, out var service))
            {
                service = running[intent.Component] = (Service)Activator.CreateInstance(intent.Component);
                service.OnCreate();
            }
            service.OnStartCommand(intent, 0, ++lastStartId);
        });
    }

    public abstract class IntentService : Service
    {
        protected IntentService(string name) { }
        protected abstract void OnHandleIntent(Intent intent);
        public override IBinder OnBind(Intent intent) => null;
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // Each intent runs on its own thread pool task and calls StopSelf when done, so
            // intents can overlap; Android's IntentService handles them one at a time on a single
            // worker thread and stops once its queue is empty.
            System.Threading.Tasks.Task.Run(() => { OnHandleIntent(intent); StopSelf(); });
            return StartCommandResult.NotSticky;
        }
    }

    public class Notification : Java.Lang.Object
    {
        public string ChannelId { get; internal set; }
        public string Title { get; internal set; }
        public string Text { get; internal set; }
        public int SmallIcon { get; internal set; }
        public PendingIntent ContentIntent { get; internal set; }
        public bool Ongoing { get; internal set; }
        public override string ToString() => string.Join(": ", new[] { Title, Text }.Where(t => t != null));
    }

    public enum NotificationImportance { Default = 3 }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; }
        public string Id { get; }
        public string Name { get; }
        public void SetShowBadge(bool show) { }
        public void SetSound(Net.Uri sound, Media.AudioAttributes attributes) { }
        public void EnableVibration(bool enable) { }
        public void EnableLights(bool enable) { }
    }

    public class NotificationManager : Java.Lang.Object
    {
        /// <summary>
        /// This does nothing in the stub, so channel settings are dropped; Android registers the
        /// channel with the system.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel) { }
        public void Notify(int id, Notification notification) => Host.Notifications[id] = notification;
        public void Cancel(int id) => Host.Notifications.Remove(id);
    }

    [Flags]
    public enum PendingIntentFlags { Mutable = 0x02000000, UpdateCurrent = 0x08000000 }

    public class PendingIntent : Java.Lang.Object
    {
        readonly Intent intent;
        readonly bool activity;
        PendingIntent(Intent intent, bool activity) { this.intent = intent; this.activity = activity; }
        /// <summary>
        /// These factories ignore the request code and flags, which Android uses to match and
        /// update an existing pending intent.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent, true);
        public static PendingIntent GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent, false);
        public static PendingIntent GetForegroundService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent, false);
        public void Send()
        {
            if (activity) Application.Context.StartActivity(intent);
            else Service.Deliver(intent);
        }
    }

    // ホストに見せるダイアログ。ホストがボタンを押すかキャンセルする
    public class AlertDialog : Java.Lang.Object
    {
        EventHandler<DialogClickEventArgs> positive;
        public string Title { get; private set; }
        public string Message { get; private set; }
        public string PositiveButton { get; private set; }
        public event EventHandler CancelEvent;

        public void Show() { lock (Host.Dialogs) Host.Dialogs.Add(this); }
        public void ClickPositive() { Dismiss(); Host.Post(() => positive?.Invoke(this, new DialogClickEventArgs(-1))); }
        public void Cancel() { Dismiss(); Host.Post(() => CancelEvent?.Invoke(this, EventArgs.Empty)); }
        void Dismiss() { lock (Host.Dialogs) Host.Dialogs.Remove(this); }

        public class Builder
        {
            readonly AlertDialog dialog = new AlertDialog();
            public Builder(Context context) { }
            public Builder SetTitle(string title) { dialog.Title = title; return this; }
            public Builder SetMessage(string message) { dialog.Message = message; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.PositiveButton = text; dialog.positive = handler; return this; }
            public AlertDialog Create() => dialog;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public bool ResizeableActivity { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public bool NoHistory { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
        public Content.PM.ForegroundService ForegroundServiceType { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
    }
}
