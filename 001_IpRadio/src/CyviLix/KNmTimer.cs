/*
 * Fires the OnTimer event at a fixed interval from a background task, timing everything with one
 * Stopwatch that runs for the object's lifetime. Start stops any earlier loop and launches
 * TimerTask, which first estimates how long a 1 ms sleep really takes. It then waits for each
 * deadline with 100 ms sleeps followed by 1 ms sleeps. Stop clears the loop flag and blocks until
 * the task ends.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace CyviLix
{
    public class KNmTimer
    {
        Stopwatch timer_sw = new Stopwatch();
        CancellationTokenSource token;
        int interval;
        bool timerLoop;
        Task task;
        string name;

        /// <summary>
        /// Raised on the timer task's thread, not the caller's; exceptions from handlers are caught
        /// so the loop keeps running.
        /// </summary>
        public event EventHandler OnTimer;

        public KNmTimer()
        {
            timer_sw.Start();
        }

        public void Start(int IntervalMs, string timerName)
        {
            Stop();

            timerLoop = true;

            interval = IntervalMs;
            name = timerName;

            token = new CancellationTokenSource();
            task = Task.Run(() =>
              {
                  TimerTask();
              }, token.Token);
        }

        public void Stop()
        {
            DBG.MSG("KNmTimer.Stop ({0}) - start\n", name);

            timerLoop = false;

            token?.Cancel();
            try
            {
                // Returns once the loop sees timerLoop false, which can take one sleep plus any
                // handler still running.
                task?.Wait();
            }
            catch (Exception ex)
            {
                DBG.MSG("KNmTimer.Stop - Exception: {0}", ex.Message);
            }
            task = null;

            token?.Dispose();
            token = null;

            DBG.MSG("KNmTimer.Stop ({0}) - done\n", name);
        }

        private void TimerTask()
        {
            long TimerLast;
            long tick;

            try
            {
                Thread.CurrentThread.Name = name;
            }
            catch (InvalidOperationException)
            {
                // プールのスレッドには既に名前が付いていることがある (一度しか付けられない実行環境)
            }

            TimerLast = timer_sw.ElapsedMilliseconds;

            for (int ix = 0; ix < 10; ix++)
            {
                Thread.Sleep(1);
            }
            // Average length of one 1 ms sleep plus a 3 ms margin: ten sleeps taking 20 ms give
            // tick = 2 + 3 = 5, and the fine wait ends once 5 ms or less remain, so a tick can
            // fire up to that early.
            tick = (timer_sw.ElapsedMilliseconds - TimerLast) / 10;

            tick += 3;

            // The first deadline is now, so OnTimer fires at once after Start.
            TimerLast = timer_sw.ElapsedMilliseconds;

            try
            {
                while (timerLoop)
                {
                    long remain;

                    remain = TimerLast - timer_sw.ElapsedMilliseconds;
                    // A deadline more than interval plus 2000 ms ahead is dropped and reset to one
                    // interval from now.
                    if (remain > interval + 2000)
                    {
                        TimerLast = timer_sw.ElapsedMilliseconds + interval;
                        continue;
                    }

                    while (timerLoop && (remain > 100))
                    {
                        Thread.Sleep(100);
                        remain = TimerLast - timer_sw.ElapsedMilliseconds;
                    }

                    while (timerLoop && (remain > tick))
                    {
                        Thread.Sleep(1);
                        remain = TimerLast - timer_sw.ElapsedMilliseconds;
                    }

                    if (!timerLoop)
                    {
                        break;
                    }

                    try
                    {
                        OnTimer?.Invoke(this, null);
                    }
                    catch (Exception ex)
                    {
                        DBG.MSG("KNmTimer.TimerTask.OnTimer - Exception {0}, {1}\n", name, ex.Message);
                    }

                    // Adding to the old deadline rather than the current time keeps the period
                    // fixed: with 1000 ms and a 1300 ms handler, the next remain is negative and
                    // that tick fires without waiting.
                    TimerLast += (long)interval;
                }
            }
            catch (Exception ex)
            {
                DBG.MSG("KNmTimer.TimerTask - Exception {0}, {1}\n", name, ex.Message);
            }
        }
    }
}
