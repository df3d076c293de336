namespace Dalbeza.Shared.Services {
    using System.Runtime.CompilerServices;

    /// <summary>Types of the network.</summary>
    public enum RssiNetworkType
    {
        /// <summary>
        /// Numbers are set explicitly. Give new network types new values rather than shifting
        /// existing ones, or stored or exchanged numbers would change meaning.
        /// </summary>
        wlan = 0,
        lte = 1,
        cdma = 2,
        gsm = 3,
        wcdma = 4,
    }

    /// <summary>Interface shared API.</summary>
    public interface ISharedApi
    {
        /// <summary>Gets the rssi.</summary>
        /// <returns>The rssi.</returns>
        /// <param name="network">Network.</param>
        /// <param name="ant">Ant.</param>
        long GetRssi(ref RssiNetworkType network, ref long ant);

        /// <summary>Is Android version 7.</summary>
        /// <returns><c>true</c>, if android7 was ised, <c>false</c> otherwise.</returns>
        bool IsAndroid7();
    }
}
