/*
 * Keeps the CPU awake with a partial wake lock. When Enabled is true, it swaps that lock for a
 * proximity-screen-off lock, which turns the screen off while something is near the sensor.
 * Initialize must run first: before it, Enabled reads false and setting it does nothing.
 */
using Android.Hardware;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Util;

[assembly: Xamarin.Forms.Dependency(typeof(Dalbeza.Droid.ProximitySensorService))]
namespace Dalbeza.Droid
{
    class ProximitySensorService : IpRadio.Services.IProximitySensorService
    {
        protected PowerManager.WakeLock wakeLockPartial = null;
        protected PowerManager.WakeLock wakeLock = null;

        public void Initialize()
        {
            var powerManager = (PowerManager)global::Android.App.Application.Context.GetSystemService (Context.PowerService);
            wakeLockPartial = powerManager.NewWakeLock (WakeLockFlags.Partial, "IP500APP");
            wakeLock = powerManager.NewWakeLock (WakeLockFlags.ProximityScreenOff, "IP500APP");
            // Only the partial lock is held after Initialize; the proximity lock waits for Enabled
            // = true.
            wakeLockPartial.Acquire ();
        }

        public bool Enabled
        {
            get
            {
                return wakeLock?.IsHeld  ?? false;
            }
            set
            {
                if (wakeLock != null)
                {
                    // After Initialize exactly one of the two locks is held. Setting Enabled =
                    // true while the proximity lock is free releases the partial lock and acquires
                    // the proximity lock. Setting false reverses this. Setting the current value
                    // changes nothing.
                    if (wakeLock.IsHeld == false)
                    {
                        if (value)
                        {
                            wakeLockPartial.Release();
                            wakeLock.Acquire();
                        }
                    }
                    else if(value == false)
                    {
                        wakeLock.Release();
                        wakeLockPartial.Acquire ();
                    }
                }
            }
        }
    }
}
