/*
 * Turns activity-recognition results from Google Play services into a current activity and
 * confidence that the app can read. Init creates the client, registers a receiver for a
 * package-specific broadcast action, and asks for updates every 5000 ms. The updates go to
 * DetectedActivitiesIntentService through a pending intent. That service picks the most confident
 * activity and broadcasts its type and confidence under the same action. The receiver passes them
 * to Update, which filters the reading, stores it and raises OnUpdate. DeInit undoes Init, and the
 * null check on the client lets the pair be repeated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Essentials;


using Android.App;
using Android.Content;
using Android.OS;
using Android.Gms.Location;
using Android.Gms.Tasks;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Android;
using static Android.Gms.Location.ActivityRecognitionClient;
using Android.Runtime;
using IpRadio.Services;
using CyviLix;


[assembly: Xamarin.Forms.Dependency(typeof(Dalbeza.Droid.ActivityRecognitionService))]
namespace Dalbeza.Droid
{
internal class ActivityUtils
{
    /// <summary>
    /// Maps a Play services DetectedActivity code to IActivityType; any code missing from the
    /// table, such as an unrecognised integer, yields Unknown. The dictionary is rebuilt on every
    /// call.
    /// </summary>
    public static IActivityType ToIActitivityType(int type)
    {
        Dictionary<int, IActivityType> typeDic = new Dictionary<int, IActivityType>
        {
            {DetectedActivity.InVehicle, IActivityType.InVehicle },
            {DetectedActivity.OnBicycle, IActivityType.OnBicycle },
            {DetectedActivity.Walking, IActivityType.Walking },
            {DetectedActivity.Running, IActivityType.Running },
            {DetectedActivity.Still, IActivityType.Still },
            {DetectedActivity.Unknown, IActivityType.Unknown },
            {DetectedActivity.Tilting, IActivityType.Tilting },
            {DetectedActivity.OnFoot, IActivityType.OnFoot },
        };
        if (typeDic.ContainsKey(type))
            return typeDic[type];

        return IActivityType.Unknown;
    }

    /// <summary>
    /// Gives the display name for an activity; a value with no entry falls back to "Unknown".
    /// </summary>
    public static string ToString(IActivityType type)
    {
        Dictionary<IActivityType, string> typeDic = new Dictionary<IActivityType, string>
        {
            {IActivityType.InVehicle, "InVehicle" },
            {IActivityType.OnBicycle, "OnBicycle" },
            {IActivityType.Walking, "Walking" },
            {IActivityType.Running, "Running" },
            {IActivityType.Still, "Still" },
            {IActivityType.Unknown, "Unknown" },
            {IActivityType.Tilting, "Tilting" },
            {IActivityType.OnFoot, "OnFoot" },
       };
        if (typeDic.ContainsKey(type))
            return typeDic[type];

        return "Unknown";
    }

    /// <summary>
    /// Converts the raw code to the enum first, so an unmapped code also prints as "Unknown".
    /// </summary>
    public static string ToString(int type)
    {
        return ToString(ToIActitivityType(type));
    }
}

internal class ActivityRecognitionService : IActivityRecognitionService
{
    static readonly Context context = global::Android.App.Application.Context;
    static readonly string packageName = global::Android.App.Application.Context.PackageName;
    /// <summary>
    /// Used both as the action the receiver filters on and as the action the intent service
    /// broadcasts, so the two ends always match.
    /// </summary>
    static readonly string activityIntentName = packageName + ".ActivityIntent";

    /// <summary>
    /// Relays the broadcast extras to Update. Missing extras default to Unknown and 0 confidence,
    /// and Update then drops that reading by its threshold. Service is assigned in Init; while it
    /// is null, broadcasts are ignored.
    /// </summary>
    class DetectedActivitiesReceiver : BroadcastReceiver
        {
        public ActivityRecognitionService Service { get; set; }
        public override void OnReceive(Context context, Intent intent)
            {
            var type = intent.GetIntExtra("type", DetectedActivity.Unknown);
            var confidence = intent.GetIntExtra("confidence", 0);

            Service?.Update(type, confidence);
            }
        }
    /// <summary>
    /// Non-null means updates have been requested; Init and DeInit both branch on it.
    /// </summary>
    ActivityRecognitionClient activityRecognitionClient;

#pragma warning disable CS0618 // Type or member is obsolete
    [Obsolete]
    PendingIntent ActivityDetectionPendingIntent
        {
        get
            {
            // Building the same intent with request code 0 gives a matching PendingIntent each
            // time. Because of this, RemoveActivityUpdates in DeInit targets the one registered in
            // Init. Mutable allows the result extras to be filled in when the intent is sent.
            var intent = new Intent(context, typeof(DetectedActivitiesIntentService));
            return PendingIntent.GetService(context, 0, intent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Mutable);
            }
        }
#pragma warning restore CS0618 // Type or member is obsolete

    [Obsolete]
    public void Init ()
        {
        var context = global::Android.App.Application.Context;

        // A second Init while updates are active does nothing.
        if (activityRecognitionClient == null)
            {
            activityRecognitionClient = new ActivityRecognitionClient(context);

            var filter = new IntentFilter();
            // Service is set before the receiver is registered and before updates are requested,
            // so the first broadcast already reaches Update.
            activityReceiver.Service = this;
            filter.Priority = (int)IntentFilterPriority.HighPriority;
            filter.AddAction(activityIntentName);
            context.RegisterReceiver(activityReceiver, filter);

            // The listeners only log the outcome, so a failed request still leaves the client
            // non-null, and Init will not retry until DeInit runs.
            var task = activityRecognitionClient.RequestActivityUpdates(5000, ActivityDetectionPendingIntent);
            task.AddOnSuccessListener(new RequestOnSuccessListener());
            task.AddOnFailureListener(new RequestOnFailureListener());
            }
        }

    [Obsolete]
    public void DeInit()
        {
        var context = global::Android.App.Application.Context;

        if (activityRecognitionClient != null)
            {
            // The receiver is unregistered right away, without waiting for the removal task to
            // complete.
            var task = activityRecognitionClient.RemoveActivityUpdates(ActivityDetectionPendingIntent);
            task.AddOnSuccessListener(new RemoveOnSuccessListener());
            task.AddOnFailureListener(new RemoveOnFailureListener());
            context.UnregisterReceiver(activityReceiver);
            activityRecognitionClient.Dispose();
            // Clearing the field lets a later Init start over.
            activityRecognitionClient = null;
            }
        }
    //-------------------------------------------------------------------------------------------------------------------------
    public event EventHandler OnUpdate;
    /// <summary>
    /// One receiver instance is kept for the object's lifetime, so the same object is registered in
    /// Init and unregistered in DeInit.
    /// </summary>
    DetectedActivitiesReceiver activityReceiver = new DetectedActivitiesReceiver ();

    public IActivityType Activity { get; protected set; }
    public int Confidence { get; protected set; }
    public DateTime LastUpdate { get; protected set; }
    public int LastActivity { get; private set; }
    public int LastActivityConfidence { get; private set; }
    public int SendInterval { get; set; }

    //-------------------------------------------------------------------------------------------------------------------------
    protected internal void Update (int type, int confidence)
        {
        // --- ＰＰはまだよく判ってないので結構大きくデッドリージョンつける
        if (confidence < 30 || type == DetectedActivity.Tilting)
            return;

        // Example: Walking at 75% becomes IActivityType.Walking. Confidence is overwritten on
        // every accepted reading. LastUpdate changes only when the activity differs from the
        // previous one, so it records the last change, not the last reading.
        var ipType = ActivityUtils.ToIActitivityType(type);
        Confidence = confidence;
        if (Activity != ipType)
            {
            Activity = ipType;
            this.LastUpdate = DateTime.Now;
            }

        // Fires for every accepted reading, even when the activity did not change, with null event
        // args, on the thread that delivers the broadcast.
        OnUpdate?.Invoke(this, null);
        }


    /// <summary>
    /// Runs inside the app only (not exported), and requests are handled one at a time on the
    /// IntentService worker thread.
    /// </summary>
    [Service(Exported = false)]
    [Obsolete]
    public class DetectedActivitiesIntentService : IntentService
    {
        protected const string TAG = "DetectedActivitiesIS";

        //-------------------------------------------------------------------------------------------------------------------------
        [Obsolete]
        public DetectedActivitiesIntentService () : base(TAG)
            {
            }

        //-------------------------------------------------------------------------------------------------------------------------
        // Handling the received Intents.  This method is invoked on a worker thread with a request to process.
        // Only one Intent is processed at a time, but the processing happens on a
        // worker thread that runs independently from other application logic.
        // So, if this code takes a long time, it will hold up other requests to the same. When all requests have been handled, the IntentService stops itself, 
        // so you should not call stopSelf().
        //
        protected override void OnHandleIntent (Intent intent)
        {
            // Keeps the entry with strictly the highest confidence, so ties keep the earlier one.
            // Example: Still 40, Walking 40, OnFoot 20 gives Still at 40. An empty list, or all
            // zero confidences, leaves Unknown at 0, which Update discards.
            var result = ActivityRecognitionResult.ExtractResult(intent);
            var probables = result.ProbableActivities;
            var maxActivity = DetectedActivity.Unknown;
            var maxConfidence = 0;

            foreach (var detectedActivity in probables)
                {
                if (detectedActivity.Confidence > maxConfidence)
                    {
                    maxActivity = detectedActivity.Type;
                    maxConfidence = detectedActivity.Confidence;
                    }
                DBG.MSG(string.Format("Detected Activity: {0} {1}%", ActivityUtils.ToString(detectedActivity.Type), detectedActivity.Confidence));
                }
            DBG.MSG(string.Format("Probably: " + ActivityUtils.ToString(maxActivity) + " " + maxConfidence + "%"));

            // Sends the winner to the receiver registered in Init, using the package-specific
            // action.
            var localIntent = new Intent(activityIntentName);
            localIntent.PutExtra("type", maxActivity);
            localIntent.PutExtra("confidence", maxConfidence);

            SendBroadcast(localIntent);
            }
        }

        /// <summary>
        /// The request and remove listeners only write a debug message; nothing else reacts to the
        /// outcome.
        /// </summary>
        public class RequestOnSuccessListener : Java.Lang.Object, IOnSuccessListener
        {
            public void OnSuccess(Java.Lang.Object result) => DBG.MSG("Activity updates enabled");
        }

        public class RemoveOnSuccessListener : Java.Lang.Object, IOnSuccessListener
        {
            public void OnSuccess(Java.Lang.Object result) => DBG.MSG("Activity updates disabled");
        }

        public class RequestOnFailureListener : Java.Lang.Object, IOnFailureListener
        {
            public void OnFailure(Java.Lang.Exception e) => DBG.MSG("Failed to enable activity updates");
        }

        public class RemoveOnFailureListener : Java.Lang.Object, IOnFailureListener
        {
            public void OnFailure(Java.Lang.Exception e) => DBG.MSG("Failed to disable activity updates");
        }
    }
}
