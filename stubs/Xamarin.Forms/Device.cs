// Stand-in for Xamarin.Forms.Device: Android platform, UI thread (Xamarin.Essentials.MainThread), timers, named font sizes.
using System;
using System.Threading;
using Xamarin.Essentials;

namespace Xamarin.Forms
{
    public static class Device
    {
        public const string iOS = "iOS";
        public const string Android = "Android";

        /// <summary>
        /// Always Android in this stub; Xamarin.Forms reports the platform it runs on.
        /// </summary>
        public static string RuntimePlatform => Android;

        public static void BeginInvokeOnMainThread(Action action) => MainThread.BeginInvokeOnMainThread(action);

        // callback は UI スレッドで実行し、true を返す間くり返す
        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => MainThread.BeginInvokeOnMainThread(() =>
            {
                if (callback()) timer.Change(interval, Timeout.InfiniteTimeSpan);
                else timer.Dispose();
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Fixed sizes here; the target type is ignored.
        /// </summary>
        public static double GetNamedSize(NamedSize size, Type targetElementType) => size == NamedSize.Large ? 22 : size == NamedSize.Micro ? 10 : 14;
        public static double GetNamedSize(NamedSize size, Element targetElement) => GetNamedSize(size, targetElement?.GetType());
    }
}
