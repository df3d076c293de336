// Stand-in for Mono.Android's Android.Telephony, Android.Telecom, Android.Net, Android.Net.Wifi, Android.Locations and
// Android.Bluetooth: a phone on Wi-Fi with no SIM data and no Bluetooth devices, whose call state the host sets.
using System.Collections.Generic;

namespace Android.Telephony
{
    public enum CallState { Idle = 0, Ringing = 1, Offhook = 2 }
    public enum DataConnectionStatus { Disconnected = 0, Connected = 2 }

    public class TelephonyManager : Java.Lang.Object
    {
        public static string ExtraStateIdle => "IDLE";
        public static string ExtraStateRinging => "RINGING";
        public static string ExtraStateOffhook => "OFFHOOK";

        public CallState CallStateForSubscription { get; internal set; }
        /// <summary>
        /// Always Disconnected in this stub, unlike Android, which reports the device's actual
        /// mobile data state.
        /// </summary>
        public DataConnectionStatus DataState => DataConnectionStatus.Disconnected;
        /// <summary>
        /// Each read gives a new empty list here, unlike Android, which lists the cells the radio
        /// sees.
        /// </summary>
        public IList<CellInfo> AllCellInfo => new List<CellInfo>();
        public SignalStrength SignalStrength { get; } = new SignalStrength();
    }

    public class SignalStrength : Java.Lang.Object
    {
        /// <summary>
        /// Always 0 here, unlike Android, which gives a level from 0 to 4 for the current signal.
        /// </summary>
        public int Level => 0;
    }

    public abstract class CellInfo : Java.Lang.Object
    {
        public bool IsRegistered { get; internal set; }
    }

    public abstract class CellSignalStrength : Java.Lang.Object
    {
        public int Dbm { get; internal set; }
        public int Level { get; internal set; }
    }

    public class CellSignalStrengthLte : CellSignalStrength { }
    public class CellSignalStrengthCdma : CellSignalStrength { }
    public class CellSignalStrengthGsm : CellSignalStrength { }
    public class CellSignalStrengthWcdma : CellSignalStrength { }
    public class CellInfoLte : CellInfo { public CellSignalStrengthLte CellSignalStrength { get; } = new CellSignalStrengthLte(); }
    public class CellInfoCdma : CellInfo { public CellSignalStrengthCdma CellSignalStrength { get; } = new CellSignalStrengthCdma(); }
    public class CellInfoGsm : CellInfo { public CellSignalStrengthGsm CellSignalStrength { get; } = new CellSignalStrengthGsm(); }
    public class CellInfoWcdma : CellInfo { public CellSignalStrengthWcdma CellSignalStrength { get; } = new CellSignalStrengthWcdma(); }
}

namespace Android.Telecom
{
    public class TelecomManager : Java.Lang.Object
    {
        // 呼び出し中も通話中として数える
        public bool IsInCall => App.Host.Telephony.CallStateForSubscription != Telephony.CallState.Idle;
    }
}

namespace Android.Net
{
    public enum TransportType { Cellular = 0, Wifi = 1 }

    public class Uri : Java.Lang.Object
    {
        readonly string text;
        Uri(string text) { this.text = text; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        public override string ToString() => text;
    }

    public class Network : Java.Lang.Object { }

    public class NetworkCapabilities : Java.Lang.Object
    {
        /// <summary>
        /// True only for Wi-Fi, whatever network the capabilities came from, unlike Android, which
        /// reports the network's own transports.
        /// </summary>
        public bool HasTransport(TransportType transportType) => transportType == TransportType.Wifi;
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        public Network BoundNetworkForProcess => null;
        public Network ActiveNetwork { get; } = new Network();
        public NetworkCapabilities GetNetworkCapabilities(Network network) => network == null ? null : new NetworkCapabilities();
    }
}

namespace Android.Net.Wifi
{
    public class WifiManager : Java.Lang.Object
    {
        public bool IsWifiEnabled => true;
        public WifiInfo ConnectionInfo { get; } = new WifiInfo();
    }

    public class WifiInfo : Java.Lang.Object
    {
        public int LinkSpeed { get; set; } = 72;
        public int Rssi { get; set; } = -55;
    }
}

namespace Android.Locations
{
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        public bool IsProviderEnabled(string provider) => provider == GpsProvider;
    }
}

namespace Android.Bluetooth
{
    public enum ProfileType { Headset = 1, A2dp = 2 }
    public enum ProfileState { Disconnected = 0, Connecting = 1, Connected = 2, Disconnecting = 3 }
    public enum HeadsetAudioState { AudioDisconnected = 10, AudioConnecting = 11, AudioConnected = 12 }
    public enum DeviceClass { AudioVideoWearableHeadset = 1028, AudioVideoHandsfree = 1032 }

    public interface IBluetoothProfile { }

    public interface IBluetoothProfileServiceListener
    {
        void OnServiceConnected(ProfileType profile, IBluetoothProfile proxy);
        void OnServiceDisconnected(ProfileType profile);
    }

    public static class BluetoothProfile
    {
        public const string ExtraState = "android.bluetooth.profile.extra.STATE";
    }

    public class BluetoothManager : Java.Lang.Object
    {
        public BluetoothAdapter Adapter { get; } = new BluetoothAdapter();
    }

    /// <summary>
    /// GetProfileProxy always returns false and never calls the listener, unlike Android, which
    /// binds the profile and hands its proxy to OnServiceConnected.
    /// </summary>
    public class BluetoothAdapter : Java.Lang.Object
    {
        // Bluetooth のプロファイルは無い
        public bool GetProfileProxy(Content.Context context, IBluetoothProfileServiceListener listener, ProfileType profile) => false;
    }

    public class BluetoothHeadset : Java.Lang.Object, IBluetoothProfile
    {
        public IList<BluetoothDevice> ConnectedDevices { get; } = new List<BluetoothDevice>();
        public bool StartVoiceRecognition(BluetoothDevice device) => false;
        public bool StopVoiceRecognition(BluetoothDevice device) => false;
    }

    public class BluetoothA2dp : Java.Lang.Object, IBluetoothProfile { }

    public class BluetoothDevice : Java.Lang.Object
    {
        public const string ActionAclConnected = "android.bluetooth.device.action.ACL_CONNECTED";
        public const string ActionAclDisconnected = "android.bluetooth.device.action.ACL_DISCONNECTED";
        public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";
        public BluetoothClass BluetoothClass { get; internal set; }
    }

    public class BluetoothClass : Java.Lang.Object
    {
        public DeviceClass DeviceClass { get; internal set; }
    }
}
