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
                try
                {
                    Thread.CurrentThread.Name = name;
                }
                catch (InvalidOperationException)
                {
                    // プールのスレッドには既に名前が付いていることがある (一度しか付けられない実行環境)
                }
                ThreadPriority poolPriority = Thread.CurrentThread.Priority;
                Thread.CurrentThread.Priority = threadPriority;

                try
                {
                    if (!copyToken.IsCancellationRequested)
                    {
                        action(copyToken);
                    }
                }
                finally
                {
                    // プールのスレッドの優先度を戻す
                    Thread.CurrentThread.Priority = poolPriority;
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
                try
                {
                    Thread.CurrentThread.Name = name;
                }
                catch (InvalidOperationException)
                {
                    // プールのスレッドには既に名前が付いていることがある (一度しか付けられない実行環境)
                }
                ThreadPriority poolPriority = Thread.CurrentThread.Priority;
                Thread.CurrentThread.Priority = threadPriority;

                try
                {
                    if (!copyToken.IsCancellationRequested)
                    {
                        action();
                    }
                }
                finally
                {
                    // プールのスレッドの優先度を戻す
                    Thread.CurrentThread.Priority = poolPriority;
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
