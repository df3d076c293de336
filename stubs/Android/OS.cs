// Stand-in for Mono.Android's Android.OS, Android.Views, Android.Widget, Android.Graphics, Android.Manifest and Android.Provider:
// the device's power, keys and views as plain objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Bluetooth = "android.permission.BLUETOOTH";
            public const string Internet = "android.permission.INTERNET";
            public const string ModifyAudioSettings = "android.permission.MODIFY_AUDIO_SETTINGS";
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
            public const string ReadPhoneState = "android.permission.READ_PHONE_STATE";
            public const string RecordAudio = "android.permission.RECORD_AUDIO";
            public const string Vibrate = "android.permission.VIBRATE";
            public const string WakeLock = "android.permission.WAKE_LOCK";
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
        public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";
        public const string ActionRequestIgnoreBatteryOptimizations = "android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS";
    }
}

namespace Android.OS
{
    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Settable here and Tiramisu unless the host changes it; on Android it is a fixed
            /// value of the device.
            /// </summary>
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.Tiramisu;
        }
    }

    public enum BuildVersionCodes { JellyBean = 16, O = 26, P = 28, S = 31, Tiramisu = 33 }

    public class Bundle : Java.Lang.Object { }

    public interface IBinder { }

    [Flags]
    public enum WakeLockFlags { Partial = 1, ProximityScreenOff = 32 }

    public class PowerManager : Java.Lang.Object
    {
        internal bool IgnoringBatteryOptimizations;
        internal readonly List<WakeLock> Locks = new List<WakeLock>();

        public WakeLock NewWakeLock(WakeLockFlags flags, string tag)
        {
            var wakeLock = new WakeLock(flags);
            lock (Locks) Locks.Add(wakeLock);
            return wakeLock;
        }
        /// <summary>
        /// The package name is ignored here, and the host's IgnoringBatteryOptimizations answers
        /// for any package.
        /// </summary>
        public bool IsIgnoringBatteryOptimizations(string packageName) => IgnoringBatteryOptimizations;
        internal bool ProximityLockHeld { get { lock (Locks) return Locks.Any(l => l.IsHeld && l.Flags.HasFlag(WakeLockFlags.ProximityScreenOff)); } }

        public class WakeLock : Java.Lang.Object
        {
            internal readonly WakeLockFlags Flags;
            internal WakeLock(WakeLockFlags flags) { Flags = flags; }
            public bool IsHeld { get; private set; }
            /// <summary>
            /// Acquire only sets a flag here, so one Release clears any number of Acquire calls;
            /// Android wake locks count acquisitions by default and stay held until each one is
            /// released.
            /// </summary>
            public void Acquire() => IsHeld = true;
            public void Release() => IsHeld = false;
        }
    }

    public static class Process
    {
        public static int MyPid() => Environment.ProcessId;
        // ホストのプロセスは終わらせない
        public static void KillProcess(int pid) { }
    }
}

namespace Android.Hardware
{
    public enum SensorType { Proximity = 8 }
}

namespace Android.Util
{
    public static class Log { }
}

namespace Android.Views
{
    public enum KeyEventActions { Down = 0, Up = 1 }

    public enum Keycode { Refresh = 285, ThumbsUp = 286 }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions action, Keycode code) { Action = action; KeyCode = code; }
        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
        public override string ToString() => "KeyEvent { action=" + Action + ", keyCode=" + KeyCode + " }";
    }

    public enum WindowFeatures { ActionBar = 8 }

    public class Window : Java.Lang.Object
    {
        /// <summary>
        /// Always true here, unlike Android, which reports whether the window supports the feature.
        /// </summary>
        public bool RequestFeature(WindowFeatures feature) => true;
    }
}

namespace Android.Widget
{
    public class CompoundButton : Java.Lang.Object
    {
        bool isChecked;
        public bool Checked
        {
            get => isChecked;
            set { if (isChecked != value) { isChecked = value; CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value)); } }
        }
        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }
    }

    public class Switch : CompoundButton
    {
        public Graphics.Drawables.Drawable TrackDrawable { get; } = new Graphics.Drawables.Drawable();
        public Graphics.Drawables.Drawable ThumbDrawable { get; } = new Graphics.Drawables.Drawable();
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(byte r, byte g, byte b, byte a) { R = r; G = g; B = b; A = a; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }
        // "#rrggbb" または "#aarrggbb"
        public static Color ParseColor(string colorString)
        {
            // Only hex is read here, so a colour name such as red, which Android accepts, throws a
            // FormatException.
            var argb = Convert.ToUInt32(colorString.TrimStart('#'), 16);
            if (colorString.Length == 7) argb |= 0xff000000;
            return new Color((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24));
        }
    }

    public class ColorFilter : Java.Lang.Object { }

    public class PorterDuffColorFilter : ColorFilter
    {
        public PorterDuffColorFilter(Color color, PorterDuff.Mode mode) { Color = color; Mode = mode; }
        public Color Color { get; }
        public PorterDuff.Mode Mode { get; }
    }

    public class PorterDuff : Java.Lang.Object
    {
        public sealed class Mode : Java.Lang.Object
        {
            public static Mode Src { get; } = new Mode();
            public static Mode Multiply { get; } = new Mode();
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public ColorFilter ColorFilter { get; private set; }
        public void SetColorFilter(ColorFilter colorFilter) => ColorFilter = colorFilter;
    }
}
