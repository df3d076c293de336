/*
 * Repeats a callback on the Xamarin.Forms device timer every timespan while the callback returns
 * true, giving each started run its own cancellation source so Stop or a later Start ends earlier
 * runs.
 */
using System;
using System.Threading;
using Xamarin.Forms;

namespace CyviLix
{
    public class KTimer : IDisposable
    {
        protected readonly string name;
        protected readonly TimeSpan timespan;
        protected readonly Func<bool> callback;
        protected CancellationTokenSource cancellation;

        public KTimer(string name, TimeSpan timespan, Func<bool> callback)
        {
            this.name = name;
            this.timespan = timespan;
            this.callback = callback;
            this.cancellation = new CancellationTokenSource();
        }

        public void Dispose()
        {
            // 動いているタイマーを止めてから解放する
            cancellation.Cancel();
            cancellation.Dispose();
        }

        public void Start()
        {
            Stop();

            // Each run keeps its own source; once Stop cancels it, that run's next tick returns
            // false without calling the callback, which ends the device timer.
            var copy = cancellation;

            Device.StartTimer(timespan, () =>
            {
                return copy.IsCancellationRequested ? false : callback();
            });
        }

        public void Stop()
        {
            var cancel = Interlocked.Exchange(ref cancellation, new CancellationTokenSource());

            cancel.Cancel();
        }
    }
}
