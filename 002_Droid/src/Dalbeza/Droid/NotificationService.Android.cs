/*
 * Shows a single app notification under a fixed ID, so each post replaces the previous one. The
 * constructor creates a silent channel on Android 8.0 and later. Notification posts only when the
 * message text differs from the last one posted, and CreateNotification builds the notification
 * with a tap action that opens MainActivity.
 */
using Android.App;
using Android.Content;
using Android.Media;
using IpRadio.Droid;


using AndroidX.Core.App;


[assembly: Xamarin.Forms.Dependency(typeof(Dalbeza.Droid.NotificationService))]
namespace Dalbeza.Droid
{
    class NotificationService : IpRadio.Services.INotificationService
    {
        static readonly Context context = global::Android.App.Application.Context;
        /// <summary>
        /// Every Notify uses this ID, so the notifications replace each other rather than stack.
        /// </summary>
        const int NOTIFICATION_ID = 1000;
        /// <summary>
        /// The same channel ID is used when creating the channel and in the builder; on 8.0+ a
        /// notification posted to a channel that does not exist is not shown.
        /// </summary>
        const string SERVICE_CHANNEL_ID = "service.channel.id.dispatcher";

        /// <summary>
        /// Starts empty, so a first call whose message is "" posts nothing.
        /// </summary>
        protected string lastNotificationMessage = "";
        public NotificationService()
        {
            var manager = (NotificationManager)context.GetSystemService (Context.NotificationService);

            // Android 8.0対応
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
            {
                // Default importance, with badge, sound, vibration and lights all switched off.
                var serviceChannel = new NotificationChannel(SERVICE_CHANNEL_ID, IpRadio.Properties.Resources.IDS_STRING_SHOW_NOTIFICATIONS, NotificationImportance.Default);
                serviceChannel.SetShowBadge(false);
                serviceChannel.SetSound(null, null);
                serviceChannel.EnableVibration(false);
                serviceChannel.EnableLights(false);

                manager.CreateNotificationChannel (serviceChannel);
            }
            }

        public void Clear()
        {

        }


        public void Notification(string title, string message)
        {
            // Only the message is compared: a call with a new title but the same message is
            // skipped. The stored message is updated only after a successful post.
            if (message != lastNotificationMessage)
            {
                var notificationManager = AndroidX.Core.App.NotificationManagerCompat.From(context);
                notificationManager.Notify (NOTIFICATION_ID, CreateNotification (title, message));
                lastNotificationMessage = message;
            }
        }
        private Notification CreateNotification (string title, string message)
        {
            Intent intent = new Intent(Android.App.Application.Context, typeof(IpRadio.Droid.MainActivity));
            // SingleTop reuses MainActivity when it is already on top instead of stacking a new
            // instance.
            intent.SetFlags (ActivityFlags.SingleTop);

            // Empty strings become null so the builder leaves the title and text unset.
            if (title == "")
                title = null;

            if (message == "")
                message = null;


            // SetDefaults(0) adds no default sound, vibration or lights, and SetOngoing(false)
            // lets the user swipe the notification away.
            var notification = new NotificationCompat.Builder (context, SERVICE_CHANNEL_ID)
                .SetContentTitle (title)
                .SetContentText (message)
                .SetSmallIcon (Resource.Drawable.outline_minimize_white_24d)
                .SetContentIntent (PendingIntent.GetActivity (context, 0, intent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Mutable))
                .SetOngoing (false)
                                    .SetDefaults(0)
                .Build();

            return notification;
        }
    }
}
