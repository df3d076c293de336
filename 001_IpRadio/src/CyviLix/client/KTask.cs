using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyviLix
{
    public class KTask
    {
        protected Task Task;
        public string Name;

        public static KTask Run(
            string name,
            Action<CancellationTokenSource> action,
            ThreadPriority threadPriority = ThreadPriority.Normal
            )
        {
            KTask ct = new KTask();

            ct.Name = name;

            var copyToken = ct.cancellationTokenSource;

            ct.Task = Task.Run(() =>
            {
                Thread.CurrentThread.Name = name;
                Thread.CurrentThread.Priority = threadPriority;

                if (!copyToken.IsCancellationRequested)
                {
                    action(copyToken);
                }
            });

            return ct;
        }

        public static KTask Run(
            string name,
            Action action,
            ThreadPriority threadPriority = ThreadPriority.Normal
            )
        {
            KTask ct = new KTask();

            ct.Name = name;

            var copyToken = ct.cancellationTokenSource;

            ct.Task = Task.Run(() =>
            {
                Thread.CurrentThread.Name = name;
                Thread.CurrentThread.Priority = threadPriority;

                if (!copyToken.IsCancellationRequested)
                {
                    action();
                }
            });

            return ct;
        }

        public void Stop()
        {
            var cts = Interlocked.Exchange(ref cancellationTokenSource, new CancellationTokenSource());
            var ta = Interlocked.Exchange(ref Task, null);

            cts?.Cancel();
            ta?.Wait();
            ta?.Dispose();
        }

        protected CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
    }
}
