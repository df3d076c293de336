// Stand-in for Xamarin.Essentials.MainThread: one UI thread running a queue, started on first use.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static readonly Lazy<Thread> thread = new Lazy<Thread>(() =>
        {
            var t = new Thread(Run) { IsBackground = true, Name = "UI" };
            t.Start();
            return t;
        });

        /// <summary>
        /// False everywhere until the first BeginInvokeOnMainThread starts the UI thread; in
        /// Xamarin.Essentials the app's UI thread exists from the start.
        /// </summary>
        public static bool IsMainThread => thread.IsValueCreated && Thread.CurrentThread == thread.Value;

        public static void BeginInvokeOnMainThread(Action action)
        {
            _ = thread.Value;
            queue.Add(action);
        }

        public static Task InvokeOnMainThreadAsync(Action action)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            BeginInvokeOnMainThread(() =>
            {
                try { action(); tcs.SetResult(true); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            return tcs.Task;
        }

        static void Run()
        {
            // await on the UI thread continues on the UI thread
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception ex) { Console.Error.WriteLine("MainThread: " + ex); }
            }
        }

        class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => BeginInvokeOnMainThread(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
