/*
 * Lets shared code start, stop and send notifications to the ForegroundService. Init starts the
 * service once and listens on the local broadcast manager for its started broadcast. Stop and
 * Notification send their actions to the service through PendingIntents, and the notification text
 * travels as extras.
 */
using System;

using Android.App;
using Android.Content;

using AndroidX.LocalBroadcastManager.Content;

using IpRadio.Properties;
using Java.Lang;

[assembly: Xamarin.Forms.Dependency(typeof(IpRadio.Services.DispatcherService))]
namespace IpRadio.Services
{
    class DispatcherService : IDispatcherService
    {
        /// <summary>
        /// 0 until the first Init. Exchange lets exactly one caller see 0, so repeated or
        /// concurrent calls start the service only once, and Stop does not reset the flag.
        /// </summary>
        protected int isInit = 0;

        public void Init()
        {
            if (System.Threading.Interlocked.Exchange(ref isInit, 1) == 0)
            {
                var context = Android.App.Application.Context;

                Intent startServiceIntent = new Intent(context, typeof(ForegroundService));
                startServiceIntent.SetAction(ForegroundService.ACTION_START_SERVICE);
                // From Android O, a background start must use StartForegroundService, and the
                // service then has to call StartForeground, which its start action does.
                if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O) context.StartForegroundService(startServiceIntent);
                else context.StartService(startServiceIntent);

                var localBroadcastManager = LocalBroadcastManager.GetInstance(context);
                // The receiver gets a null callback, so the started broadcast reaches it but
                // invokes nothing.
                var receiver = new ForegroundServiceReceiver(null);
                var intentFilter = new IntentFilter();
                intentFilter.Priority = (int)IntentFilterPriority.HighPriority;
                intentFilter.AddAction(ForegroundService.ACTION_SERVICE_STARTED);
                localBroadcastManager.RegisterReceiver(receiver, intentFilter);
            }
        }

        public void Stop()
        {
            var context = Android.App.Application.Context;

            Intent actionStopIntent = new Intent(context, typeof(ForegroundService));
            actionStopIntent.SetAction(ForegroundService.ACTION_STOP_SERVICE);
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
            {
                // Stop and notification requests share request code 0 but differ in action, so
                // their PendingIntents stay distinct.
                var stopServicePendingIntent = PendingIntent.GetForegroundService(context, 0, actionStopIntent, PendingIntentFlags.Mutable);
                stopServicePendingIntent.Send();
            }
            else
            {
                var stopServicePendingIntent = PendingIntent.GetService(context, 0, actionStopIntent, PendingIntentFlags.Mutable);
                stopServicePendingIntent.Send();
            }
        }

        public void Notification(string title, string message)
        {
            var context = Android.App.Application.Context;

            Intent actionNotificationIntent = new Intent(context, typeof(ForegroundService));
            actionNotificationIntent.SetAction(ForegroundService.ACTION_NOTIFICATION);
            // Null text becomes an empty extra, so the service always reads a string.
            actionNotificationIntent.PutExtra("title", title ?? "");
            actionNotificationIntent.PutExtra("message", message ?? "");
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
            {
                var notificationPendingIntent = PendingIntent.GetForegroundService(context, 0, actionNotificationIntent, PendingIntentFlags.Mutable);
                notificationPendingIntent.Send();
            }
            else
            {
                var notificationPendingIntent = PendingIntent.GetService(context, 0, actionNotificationIntent, PendingIntentFlags.Mutable);
                notificationPendingIntent.Send();
            }
        }

        class ForegroundServiceReceiver : BroadcastReceiver
        {
            /// <summary>
            /// Invoked only for ACTION_SERVICE_STARTED, and other actions are ignored.
            /// </summary>
            protected Action? actionStarted;

            public ForegroundServiceReceiver(Action? started)
            {
                actionStarted = started;
            }

            public override void OnReceive(Context? context, Intent? intent)
            {
                if (intent?.Action == ForegroundService.ACTION_SERVICE_STARTED)
                {
                    actionStarted?.Invoke();
                }
            }
        }

    }
}
