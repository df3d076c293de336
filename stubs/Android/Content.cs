// Stand-in for Mono.Android's Android.Content and Android.Content.PM: contexts, intents and broadcast delivery on this machine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string AudioService = "audio", BluetoothService = "bluetooth", ConnectivityService = "connectivity",
            LocationService = "location", NotificationService = "notification", PowerService = "power",
            TelecomService = "telecom", TelephonyService = "phone", WifiService = "wifi";

        public Java.Lang.Object GetSystemService(string name) => Host.SystemService(name);
        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => Broadcasts.Global.Register(receiver, filter);
        public void UnregisterReceiver(BroadcastReceiver receiver) => Broadcasts.Global.Unregister(receiver);
        public void SendBroadcast(Intent intent) => Broadcasts.Global.Send(intent);
        public void StartService(Intent intent) => Service.Deliver(intent);
        public void StartForegroundService(Intent intent) => Service.Deliver(intent);
        /// <summary>
        /// This only records the intent for the host, and no activity is launched, unlike Android.
        /// </summary>
        public void StartActivity(Intent intent) { lock (Host.StartedActivities) Host.StartedActivities.Add(intent); }
        /// <summary>
        /// This throws for every id in the stub, whereas Android returns the string resource with
        /// that id.
        /// </summary>
        public string GetString(int resId) => throw new Java.Lang.Exception("Resources$NotFoundException: String resource ID #0x" + resId.ToString("x"));
        public string PackageName => Xamarin.Essentials.AppInfo.PackageName;
        public PM.ApplicationInfo ApplicationInfo => new PM.ApplicationInfo { NonLocalizedLabel = new Java.Lang.String(Xamarin.Essentials.AppInfo.Name) };
        public PM.PackageManager PackageManager { get; } = new PM.PackageManager();
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMediaButton = "android.intent.action.MEDIA_BUTTON";
        public const string ExtraKeyEvent = "android.intent.extra.KEY_EVENT";
        public const string ExtraPackageName = "android.intent.extra.PACKAGE_NAME";

        internal readonly Dictionary<string, object> Extras = new Dictionary<string, object>();
        public Intent(string action) { Action = action; }
        public Intent(string action, Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context context, Type type) { Component = type; }

        public string Action { get; private set; }
        public Type Component { get; }
        public Net.Uri Data { get; private set; }
        public ActivityFlags Flags { get; private set; }

        public int GetIntExtra(string name, int defaultValue) => Extras.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
        public string GetStringExtra(string name) => Extras.TryGetValue(name, out var v) ? v as string : null;
        public Java.Lang.Object GetParcelableExtra(string name) => Extras.TryGetValue(name, out var v) ? v as Java.Lang.Object : null;
        public Intent PutExtra(string name, int value) { Extras[name] = value; return this; }
        public Intent PutExtra(string name, string value) { Extras[name] = value; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetData(Net.Uri uri) { Data = uri; return this; }
        public override string ToString() => "Intent { act=" + Action + (Data != null ? " dat=" + Data : "") + (Component != null ? " cmp=" + Component.Name : "") + " }";
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly List<string> Actions = new List<string>();
        public int Priority { get; set; }
        public void AddAction(string action) => Actions.Add(action);
    }

    public enum IntentFilterPriority { HighPriority = 1000 }

    [Flags]
    public enum ActivityFlags { NewTask = 0x10000000, SingleTop = 0x20000000 }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    // 登録されたレシーバー（動的登録とマニフェストの [IntentFilter]）へ UI スレッドで配る
    internal class Broadcasts
    {
        internal static readonly Broadcasts Global = new Broadcasts(true), Local = new Broadcasts(false);
        readonly List<(BroadcastReceiver receiver, IntentFilter filter)> registered = new List<(BroadcastReceiver, IntentFilter)>();
        readonly bool manifest;
        static Type[] manifestReceivers;
        static int scannedAssemblies;

        Broadcasts(bool manifest) { this.manifest = manifest; }

        internal void Register(BroadcastReceiver receiver, IntentFilter filter) { lock (registered) registered.Add((receiver, filter)); }
        internal void Unregister(BroadcastReceiver receiver) { lock (registered) registered.RemoveAll(x => x.receiver == receiver); }

        internal void Send(Intent intent)
        {
            List<BroadcastReceiver> targets;
            lock (registered)
                targets = registered.Where(x => x.filter.Actions.Contains(intent.Action)).OrderByDescending(x => x.filter.Priority).Select(x => x.receiver).ToList();
            if (manifest)
                targets.AddRange(ManifestReceivers().Where(t => t.GetCustomAttribute<IntentFilterAttribute>().Actions.Contains(intent.Action))
                    .Select(t => (BroadcastReceiver)Activator.CreateInstance(t)));
            Host.Post(() => { foreach (var r in targets) r.OnReceive(Application.Context, intent); });
        }

        static Type[] ManifestReceivers()
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            lock (Local)
            {
                if (manifestReceivers == null || scannedAssemblies != assemblies.Length)
                {
                    scannedAssemblies = assemblies.Length;
                    manifestReceivers = assemblies.Where(a => a.GetReferencedAssemblies().Any(n => n.Name == "Mono.Android"))
                        .SelectMany(a => a.GetTypes())
                        .Where(t => !t.IsAbstract && typeof(BroadcastReceiver).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null
                            && t.GetCustomAttribute<IntentFilterAttribute>() != null && t.GetCustomAttribute<BroadcastReceiverAttribute>()?.Enabled == true)
                        .ToArray();
                }
                return manifestReceivers;
            }
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission { Granted = 0, Denied = -1 }

    [Flags]
    public enum ConfigChanges { Orientation = 128, ScreenSize = 1024 }

    public enum ScreenOrientation { Portrait = 1 }

    [Flags]
    public enum ForegroundService { TypeLocation = 8, TypeMicrophone = 128 }

    public class ApplicationInfo : Java.Lang.Object
    {
        public int LabelRes { get; set; }
        public Java.Lang.ICharSequence NonLocalizedLabel { get; set; }
    }

    public class PackageItemInfo : Java.Lang.Object
    {
        public string Name { get; set; }
        // "android.permission.RECORD_AUDIO" -> "record audio"
        public string LoadLabel(PackageManager pm) => Name.Substring(Name.LastIndexOf('.') + 1).Replace('_', ' ').ToLowerInvariant();
    }

    public class PermissionInfo : PackageItemInfo
    {
        public string Group { get; set; }
    }

    public class PermissionGroupInfo : PackageItemInfo { }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>
        /// This returns an info for any name, with an undefined group; Android throws
        /// NameNotFoundException for an unknown permission and otherwise gives the declared group.
        /// </summary>
        public PermissionInfo GetPermissionInfo(string name, int flags) => new PermissionInfo { Name = name, Group = "android.permission-group.UNDEFINED" };
        /// <summary>
        /// Any name is accepted here too, whereas Android throws NameNotFoundException for an
        /// unknown group.
        /// </summary>
        public PermissionGroupInfo GetPermissionGroupInfo(string name, int flags) => new PermissionGroupInfo { Name = name };
    }
}
