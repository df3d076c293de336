// Stand-in for Xamarin.Essentials.Vibration: no motor; keeps a record the host can print.
using System;

namespace Xamarin.Essentials
{
    public static class Vibration
    {
        public static TimeSpan LastDuration { get; private set; }
        public static int Count { get; private set; }

        public static void Vibrate(TimeSpan duration)
        {
            LastDuration = duration;
            Count++;
        }
    }
}
