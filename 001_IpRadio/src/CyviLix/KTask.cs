/*
 * Runs an action on the thread pool under a given thread name and priority, and lets it be stopped
 * through a cancellation token source. Each static Run overload creates a KTask, captures its
 * current token source and starts a pool task. That task names the thread, sets its priority for
 * the action's duration and then puts it back. Stop swaps in a fresh source, cancels the captured
 * one and waits for the task to finish.
 */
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
            KTask kTask = new KTask();

            kTask.Name = name;

            // Captured now, so the running action keeps the source that Stop later cancels even
            // after the field is replaced.
            var copyToken = kTask.cancellationTokenSource;

            kTask.Task = Task.Run(() =>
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
                    // Skips the action when Stop came before the pool thread reached it; once the
                    // action is running, stopping depends on the action checking the token it
                    // receives.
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

            return kTask;
        }

        public static KTask Run(
            string name,
            Action action,
            ThreadPriority threadPriority = ThreadPriority.Normal
            )
        {
            KTask kTask = new KTask();

            kTask.Name = name;

            var copyToken = kTask.cancellationTokenSource;

            kTask.Task = Task.Run(() =>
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
                    // This overload gets no token, so Stop can only skip it before it starts and
                    // otherwise waits for it to return.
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

            return kTask;
        }

        public void Stop()
        {
            // Exchanging both fields means a second Stop finds a fresh source and no task, and
            // returns without waiting; Wait rethrows an exception from the action wrapped in an
            // AggregateException.
            var cts = Interlocked.Exchange(ref cancellationTokenSource, new CancellationTokenSource());
            var task = Interlocked.Exchange(ref Task, null);

            cts?.Cancel();
            task?.Wait();
            task?.Dispose();
        }

        protected CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
    }
}
