/*
 * Reports device radio information to shared code. GetRssi returns the signal strength in dBm of
 * the network the app is using and sets the network type and a bar count through its ref
 * parameters. Wi-Fi and cellular readings are taken first, each in its own try block, and then the
 * ConnectivityManager decides which one to report. Bar counts are clamped to 1–3. IsAndroid7
 * reports whether the API level is below Android 8.0.
 */
using System;
using System.Linq;
using Android.Telephony;
using Android.App;
using Android.Content;       
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Media;
using Android.Telecom;
using Android.Runtime;
using Dalbeza.Shared.Services;
using Android.Net;
using Android.Net.Wifi;
using CyviLix;

[assembly: Xamarin.Forms.Dependency(typeof(Dalbeza.Droid.SharedApi))]
namespace Dalbeza.Droid
{
	public class SharedApi : ISharedApi
    {
        public long GetRssi(ref RssiNetworkType networkType, ref long ant)
            {            
            // Stays 0 and is returned as is when no branch below picks a reading.
            Int64 rssi = 0;
            Int64 wifiRssi = 0;
            Int64 cellRssi = 0;
            // Bar counts default to 4, which the final clamp reduces to 3.
            Int64 wifiAnt = 4;
            Int64 cellAnt = 4;
            var cellNetworkType = RssiNetworkType.lte;
            var isWifiAvailable = false;
            var isCellDataConnected = false;
            try
            {

                var wifiManager = (Android.Net.Wifi.WifiManager)global::Android.App.Application.Context.GetSystemService (Android.Content.Context.WifiService);
                if( (wifiManager != null) && (wifiManager.IsWifiEnabled) )
                {
                    var info = wifiManager.ConnectionInfo;
                    // A negative link speed is taken as no current connection, so the Wi-Fi
                    // reading is ignored.
                    if( (info != null) && ( info.LinkSpeed >= 0))
                    {
                        wifiRssi = info.Rssi;
                        // Bars from dBm, for example: -65 gives 3 and -95 gives 0, which the final
                        // clamp raises to 1.
                        if (wifiRssi >= -60) // >= -60 dBm
                        {
                            wifiAnt = 4;
                        }
                        else if (wifiRssi >= -70) // -60 ~ -70 dBm
                        {
                            wifiAnt = 3;
                        }
                        else if (wifiRssi >= -80) // -70 ~ -80 dBm
                        {
                            wifiAnt = 2;
                        }
                        else if (wifiRssi >= -90) // -80 ~ -90 dBm
                        {
                            wifiAnt = 1;
                        }
                        else // < -90 dBm
                        {
                            wifiAnt = 0;
                        }
                        isWifiAvailable = true;
                    }
                }
            }
            catch(Exception e)
                {
                DBG.MSG("GetRssi - WIFI Exception {0}\n", e.Message);
                }

            try
                {
                var manager = (TelephonyManager)global::Android.App.Application.Context.GetSystemService(Context.TelephonyService);
                // Cellular data counts only when the data state is Connected, whatever the signal
                // level.
                isCellDataConnected = (manager.DataState == global::Android.Telephony.DataConnectionStatus.Connected);
                // Only registered cells are read, and the last matching one in the list wins;
                // continue skips to the next cell. Other cell types are logged and leave the
                // earlier values in place.
                foreach (var cell in manager.AllCellInfo)
                {
                    if (cell.IsRegistered)
                    {
                        var cellLte = cell as Android.Telephony.CellInfoLte;
                        if(cellLte != null)
                        {
                            cellRssi = cellLte.CellSignalStrength.Dbm;
                            // Level is the platform's 0–4 signal level, clamped later like the
                            // Wi-Fi bars.
                            cellAnt = cellLte.CellSignalStrength.Level;
                            cellNetworkType = RssiNetworkType.lte;
                            continue;
                        }

                        var cellCdma = cell as Android.Telephony.CellInfoCdma;
                        if (cellCdma != null)
                        {
                            cellRssi = cellCdma.CellSignalStrength.Dbm;
                            cellAnt = cellCdma.CellSignalStrength.Level;
                            cellNetworkType = RssiNetworkType.cdma;
                            continue;
                        }

                        var cellGsm = cell as Android.Telephony.CellInfoGsm;
                        if( cellGsm != null)
                        {
                            cellRssi = cellGsm.CellSignalStrength.Dbm;
                            cellAnt = cellGsm.CellSignalStrength.Level;
                            cellNetworkType = RssiNetworkType.gsm;
                            continue;
                        }

                        var cellWcdma = cell as Android.Telephony.CellInfoWcdma;
                        if( cellWcdma != null)
                        {
                            cellRssi = cellWcdma.CellSignalStrength.Dbm;
                            cellAnt = cellWcdma.CellSignalStrength.Level;
                            cellNetworkType = RssiNetworkType.wcdma;
                            continue;
                        }

                        DBG.MSG("{0} not found. level={1}\n", 
                            cell.Class.Name, 
                            manager.SignalStrength.Level);
                    }
                }
            }
            catch (Exception e)
            {
                DBG.MSG("GetRssi - CELL Exception {0}\n", e.Message);
            }


            var conMgr = (ConnectivityManager)global::Android.App.Application.Context.GetSystemService(Android.Content.Context.ConnectivityService);
            if (conMgr == null)
            {
                DBG.MSG("GetRssi - conMgr is null.\n");
            }
            else
            {
                // A network bound to the process takes priority. With none bound, Wi-Fi is
                // preferred, then cellular data. Only if neither is available is the active
                // network's transport examined.
                var network = conMgr.BoundNetworkForProcess;
                if (network == null)
                {
                    network = conMgr.ActiveNetwork;
                    if( isWifiAvailable)
                    {
                        rssi = wifiRssi;
                        networkType = RssiNetworkType.wlan;
                        ant = wifiAnt;
                        // Example: 4 bars becomes 3, and 0 bars becomes 1.
                        ant = Math.Min(ant, 3); // max==3(黒四つ)
                        ant = Math.Max(ant, 1);
                        return rssi;
                    }
                    if( isCellDataConnected)
                    {
                        rssi = cellRssi;
                        ant = cellAnt;
                        networkType = cellNetworkType;
                        ant = Math.Min(ant, 3);
                        ant = Math.Max(ant, 1);
                        return rssi;
                    }
                }
                try
                {
                    // When capabilities are null, 0 is returned and the ref parameters keep the
                    // caller's values.
                    var networkCapabilities = conMgr.GetNetworkCapabilities(network);
                    if (networkCapabilities == null)
                    {
                        DBG.MSG("NetworkCapabilities is null.\n");
                        return rssi;
                    }


                    // Chooses the stored Wi-Fi or cellular reading by the transport of the chosen
                    // network. Any other transport leaves the rssi at 0 and the ref parameters
                    // unchanged.
                    if (networkCapabilities.HasTransport(TransportType.Wifi))
                    {
                        rssi = wifiRssi;
                        networkType = RssiNetworkType.wlan;
                        ant = wifiAnt;
                        ant = Math.Min(ant, 3); // max==3(黒四つ)
                        ant = Math.Max(ant, 1);
                    }
                    else if (networkCapabilities.HasTransport(TransportType.Cellular))
                    {
                        rssi = cellRssi;
                        networkType = cellNetworkType;
                        ant = cellAnt;
                        ant = Math.Min(ant, 3);
                        ant = Math.Max(ant, 1);
                    }
                }
                catch(Exception e)
                {
                    DBG.MSG("GetRssi - Exception {0}\n", e.Message);
                }
            }
            
            return rssi;
        }

        /// <summary>
        /// Returns true for every API level below 26, not only Android 7.
        /// </summary>
        public bool IsAndroid7()
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                // Build.VERSION_CODES.O（Oreo==Android8)以上
                return false;
            }
            else
            {
                // Oreo未満
                return true;
            }
        }
    }
}
