/*
 * Runs the dispatcher inside an Android foreground service of location and microphone type,
 * keeping an ongoing notification up. OnStartCommand routes start, stop and notification intents.
 * Start creates the channel, enters the foreground and runs a worker that initializes the
 * dispatcher, broadcasts ACTION_SERVICE_STARTED and then blocks on cancelToken. Stop cancels that
 * token, so the worker closes the dispatcher and calls StopSelf, and OnDestroy then removes the
 * notification and ends the process.
 */
using System;
using System.Threading;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

using AndroidX.Core.App;
using AndroidX.LocalBroadcastManager.Content;

using Java.Lang;
using Android.Runtime;
using IpRadio.Droid;

namespace IpRadio.Services
{
    [Service(ForegroundServiceType = Android.Content.PM.ForegroundService.TypeLocation | Android.Content.PM.ForegroundService.TypeMicrophone)]
    public class ForegroundService : Service
    {
        private const int SERVICE_RUNNING_NOTIFICATION_ID = 1000;
        private const string SERVICE_CHANNEL_ID = "service.channel.id.dispatcher";

        public const string ACTION_START_SERVICE = "action.start.service";
        public const string ACTION_STOP_SERVICE = "action.stop.service";
        public const string ACTION_SERVICE_STARTED = "action.service.started";
        public const string ACTION_MAIN_ACTIVITY = "action.main.activity";
        public const string ACTION_NOTIFICATION = "action.notification";

        /// <summary>
        /// Set to the most recently created instance in OnCreate.
        /// </summary>
        public static ForegroundService Instance { get; protected set; }

        /// <summary>
        /// 1 while started. The Interlocked swaps in OnStartCommand ignore a repeated start and
        /// ignore a stop when the service is not started.
        /// </summary>
        protected int isStarted = 0;

        protected IpRadio.Dispatcher.CDispatcher Dispatcher;

        /// <summary>
        /// ActionStopService replaces this at each stop, so each run owns its own token.
        /// </summary>
        protected CancellationTokenSource cancelToken;

        protected CyviLix.KTask kTask;

        protected string lastNotificationMessage = "";

        public override void OnCreate()
        {
            Instance = this;

            // サービスの初期化

            this.Dispatcher = App.cDispatcher;

            cancelToken = new CancellationTokenSource();

            base.OnCreate();
        }

        public override void OnDestroy()
        {
            var notificationManager = (NotificationManager)GetSystemService(NotificationService);
            notificationManager.Cancel(SERVICE_RUNNING_NOTIFICATION_ID);

            base.OnDestroy();

            // Kills the app's own process, UI included, once the service is destroyed.
            Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
        }

        [return: GeneratedEnum]
        public override StartCommandResult OnStartCommand(Android.Content.Intent? intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            // Sticky lets the system recreate the service after killing it. The recreated call
            // gets a null intent, matches no branch and simply returns Sticky.
            var result = StartCommandResult.Sticky;

            if (intent?.Action == ACTION_START_SERVICE)
            {
                if (Interlocked.Exchange(ref isStarted, 1) == 0)
                {
                    result = ActionStartService();
                }
            }
            else if (intent?.Action == ACTION_STOP_SERVICE)
            {
                if (Interlocked.Exchange(ref isStarted, 0) == 1)
                {
                    result = ActionStopService();
                }
            }
            else if (intent?.Action == ACTION_NOTIFICATION)
            {
                string title = intent.GetStringExtra("title");
                string message = intent.GetStringExtra("message");

                // タイトルは、アプリケーション名を入れる

                ApplicationInfo info = Android.App.Application.Context.ApplicationInfo;

                // The title becomes the app label: the plain label when no string resource is set,
                // and otherwise the resource string.
                if (info.LabelRes == 0) title = info.NonLocalizedLabel.ToString();
                else title = Android.App.Application.Context.GetString(info.LabelRes);

                message = "";
                // Posts under the service notification ID, replacing the ongoing notification, and
                // only when the message differs from the last one posted.
                if (message != lastNotificationMessage)
                {
                    var notificationManager = (NotificationManager)GetSystemService(NotificationService);
                    notificationManager.Notify(SERVICE_RUNNING_NOTIFICATION_ID, CreateNotification(title, message));
                    lastNotificationMessage = message;
                }
            }

            return result;
        }

        public override IBinder OnBind(Android.Content.Intent? intent)
        {
            // Binding is not offered, so clients drive the service only through start intents.
            return null;
        }

        private void SendLocalIntent(string action)
        {
            var localBroadcastManager = LocalBroadcastManager.GetInstance(this);
            var local = new Intent(action);
            localBroadcastManager.SendBroadcast(local);
        }

        private Android.App.Notification CreateNotification(string title, string message)
        {
            Intent SendIntent = new Intent(Android.App.Application.Context, typeof(IpRadio.Droid.MainActivity));
            SendIntent.SetAction(ACTION_MAIN_ACTIVITY);
            // SingleTop reuses MainActivity when it is already on top instead of stacking another
            // copy.
            SendIntent.SetFlags(ActivityFlags.SingleTop);

            // タイトルは、アプリケーション名を入れる

            ApplicationInfo info = Android.App.Application.Context.ApplicationInfo;

            if (info.LabelRes == 0) title = info.NonLocalizedLabel.ToString();
            else title = Android.App.Application.Context.GetString(info.LabelRes);

            message = "";

            // Empty strings become null, so the notification shows no line for them.
            if (title == "") title = null;
            if (message == "") message = null;

            // Ongoing keeps the notification from being swiped away, and SetDefaults(0) turns off
            // the default sound, vibration and lights.
            Android.App.Notification notification = new NotificationCompat.Builder(this, SERVICE_CHANNEL_ID)
                .SetContentTitle(title)
                .SetContentText(message)
                .SetSmallIcon(Resource.Drawable.notification)
                .SetContentIntent(PendingIntent.GetActivity(this, 0, SendIntent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Mutable))
                .SetOngoing(true)
                .SetDefaults(0)
                .Build();

            return notification;
        }

        protected StartCommandResult ActionStartService()
        {
            // サービスとして通知が表示されて、常時起動する

            var manager = (NotificationManager)GetSystemService(NotificationService);

            // Channels exist only from Android O, and this one has no badge, sound, vibration or
            // lights.
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                // Be sure to set the show badge property
                NotificationChannel channel = new NotificationChannel(SERVICE_CHANNEL_ID, Properties.Resources.IDS_STRING_SHOW_NOTIFICATIONS, NotificationImportance.Default);
                channel.SetShowBadge(false);
                channel.SetSound(null, null);
                channel.EnableVibration(false);
                channel.EnableLights(false);
                manager.CreateNotificationChannel(channel);
            }

            var notification = CreateNotification(null, "[DEBUG]: Initializing...");
            // Must follow StartForegroundService promptly, which is why it runs before the slow
            // dispatcher setup.
            StartForeground(SERVICE_RUNNING_NOTIFICATION_ID, notification);

            // Captured so the worker waits on this run's token even after ActionStopService swaps
            // a new one into the field.
            CancellationTokenSource copyCancelToken = cancelToken;

            kTask = CyviLix.KTask.Run("DispatcherService", () =>
            {
                var uiContext = SynchronizationContext.Current;

                // Blocks the worker until dispatcher init finishes, so the started broadcast goes
                // out only afterwards.
                IpRadio.App.DispatcherCtrl.DispatcherInit().Wait();

                SendLocalIntent(ACTION_SERVICE_STARTED);

                // Waits until ActionStopService cancels the token, then closes the dispatcher and
                // stops the service, which leads to OnDestroy.
                copyCancelToken.Token.WaitHandle.WaitOne();
                this.Dispatcher.Close();
                StopSelf();
            }, threadPriority: System.Threading.ThreadPriority.Normal);

            return StartCommandResult.Sticky;
        }

        protected StartCommandResult ActionStopService()
        {
            StopForeground(true);

            // Swaps in a fresh token and cancels the old one, which releases the worker's wait.
            Interlocked.Exchange(ref cancelToken, new CancellationTokenSource()).Cancel();

            // Clears the field while stopping, so a second stop finds null.
            Interlocked.Exchange(ref kTask, null)?.Stop();

            return StartCommandResult.Sticky;
        }

    }
}
