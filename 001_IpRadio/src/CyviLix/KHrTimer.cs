/*
 * Raises OnTimer every interval milliseconds from a background task, timed against a Stopwatch
 * that runs from construction. Start stops any running loop before launching a new one. Stop
 * clears the shared loop flag, cancels the token and waits for the task to end. Each wait sleeps
 * in 100ms steps, then in 1ms steps, then spins, so ticks land close to their target.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace CyviLix {
    public class KHrTimer {
        private Stopwatch timer_sw = new Stopwatch();
        private CancellationTokenSource token;
        private int interval;
        bool timerLoop;
        private Task task;
        private string name;

        public event EventHandler OnTimer;

        public KHrTimer() {
            timer_sw.Start();
        }

        public void Start(int IntervalMs, string timerName)  {
            // Because Stop waits for the old task, two loops never fire the same handler at once.
            Stop();

            timerLoop = true;
            interval = IntervalMs;
            name = timerName;
            token = new CancellationTokenSource();
            task = Task.Run(() => TimerTask(), token.Token);
        }

        public void Stop() {
            DBG.MSG("KHrTimer.Stop ({0}) - start\n", name);
            timerLoop = false;
            // Cancelling only prevents a task that has not yet begun; a running loop exits through
            // the flag, and Wait then blocks until any OnTimer handler in progress returns.
            token?.Cancel();
            try {
                task?.Wait();
            } catch (Exception exc) {
                DBG.MSG("KHrTimer.Stop - Exception: {0}", exc.Message);
            }
            task = null;
            token?.Dispose();
            token = null;
            DBG.MSG("KHrTimer.Stop ({0}) - done\n", name);
        }

        private void TimerTask() {
            try {
                Thread.CurrentThread.Name = name;
            } catch (InvalidOperationException) {
                // A pooled thread may already have a name (set once only on some runtimes)
            }
            long start_tick = timer_sw.ElapsedMilliseconds;

            // Measure time for Sleep(1)
            for ( int i=0; i<10; i++) { Thread.Sleep(1); }
            // If ten sleeps take 150ms, tick is 15 plus 3, giving 18, so the 1ms phase ends 18ms
            // before the target and the rest is spun.
            long tick = (timer_sw.ElapsedMilliseconds - start_tick)/10;
            tick += 3;      // Add 3ms to time of Sleep(1)

            start_tick = timer_sw.ElapsedMilliseconds;
            try {
                while ( timerLoop ) {
                    // Sleep in interval of 100ms
                    long remain = start_tick - timer_sw.ElapsedMilliseconds;
                    // A target more than interval+2000ms ahead is replaced by one interval from
                    // now.
                    if ( remain > interval + 2000 ) {
                        // Base time seems to have been changed, correct target time
                        start_tick = timer_sw.ElapsedMilliseconds + interval;
                        continue;
                    } else {
                        while ( timerLoop && remain > 100) {
                            Thread.Sleep(100);
                            remain = start_tick - timer_sw.ElapsedMilliseconds;
                        }
                        // Sleep in interval of 1ms
                        while (timerLoop && remain > tick) {
                            Thread.Sleep(1);
                            remain = start_tick - timer_sw.ElapsedMilliseconds;
                        }
                        // Busy-wait until the target time
                        while (timerLoop && timer_sw.ElapsedMilliseconds < start_tick) {
                        }
                    }

                    // Exit timer loop if Stop() is called
                    if ( ! timerLoop ) break;

                    // Invoke event OnTimer
                    try {
                        OnTimer?.Invoke(this, null);
                    } catch (Exception exc) {
                        DBG.MSG("KHrTimer.TimerTask.OnTimer - Exception {0}, {1}\n", name, exc.Message);
                    }
                    // Advancing from the previous target rather than from now prevents drift. If a
                    // handler overruns, later ticks fire back to back until the schedule catches
                    // up.
                    start_tick += interval;
                }
            } catch (Exception exc) {
                DBG.MSG("KHrTimer.TimerTask - Exception {0}, {1}\n", name, exc.Message);
            }
        }
    }
}
