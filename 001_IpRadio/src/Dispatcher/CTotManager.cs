/*
 * Limits continuous transmission. PttOn records a start time, and a 50 ms timer compares elapsed
 * time with totTime: it raises Alert once before the limit, then PenaltyStart, then PenaltyEnd
 * after penaltyTime. A lock guards the times, which are shared between the PTT callers and the
 * timer thread. Call Setup before Start; Start raises None to signal that no penalty is active.
 */
using System;
using System.Diagnostics;
using CyviLix;

namespace IpRadio.Dispatcher
{
	public class CTotManagerArgs : EventArgs
	{
		public enum Notify
		{
			None,			// ペナルティなし
			Alert,			// TOT 満了前の警告
			PenaltyStart,	// TOT 満了、送信禁止開始
			PenaltyEnd,		// 送信禁止終了
			/// <summary>
			/// OnTimer uses Update to mean "nothing to report", and this class never raises it.
			/// </summary>
			Update,
		}

		public Notify notify;

		public CTotManagerArgs(Notify notify)
		{
			this.notify = notify;
		}
	}

	/// <summary>
	/// TOT (連続送信時間の制限) 管理
	/// </summary>
	public class CTotManager
	{
		public event EventHandler<CTotManagerArgs> OnNotify;

		private KNmTimer timer = new KNmTimer();
		/// <summary>
		/// The stopwatch serves as a monotonic millisecond clock for all timestamps.
		/// </summary>
		private Stopwatch sw = Stopwatch.StartNew();
		private readonly object lockObj = new object();
		private int totTime = 0;			// TOT 時間(ms), 0:TOT なし
		private int penaltyTime = 0;		// ペナルティ時間(ms)
		private long pttOnTime = -1;		// 送信開始時刻, -1:送信なし
		private long penaltyStartTime = -1;	// ペナルティ開始時刻, -1:ペナルティなし
		private bool alerted = false;

		public void Setup(int totMs, int penaltyMs)
		{
			totTime = totMs;
			penaltyTime = penaltyMs;
		}

		public void Start()
		{
			// Stopping first prevents subscribing OnTimer twice and resets any transmit or penalty
			// state.
			Stop();
			timer.OnTimer += OnTimer;
			timer.Start(50, "CTotManager.OnTimer");
			Raise(CTotManagerArgs.Notify.None);
		}

		public void Stop()
		{
			timer.Stop();
			timer.OnTimer -= OnTimer;
			lock (lockObj)
			{
				pttOnTime = -1;
				penaltyStartTime = -1;
			}
		}

		public void PttOn()
		{
			lock (lockObj)
			{
				// During a penalty PttOn is ignored, so pressing again cannot restart the timeout.
				if (penaltyStartTime < 0)
				{
					pttOnTime = sw.ElapsedMilliseconds;
					// The alert is re-armed for each new transmission.
					alerted = false;
				}
			}
		}

		public void PttOff()
		{
			lock (lockObj)
			{
				pttOnTime = -1;
			}
		}

		private void OnTimer(object sender, EventArgs e)
		{
			CTotManagerArgs.Notify notify = CTotManagerArgs.Notify.Update;
			lock (lockObj)
			{
				long now = sw.ElapsedMilliseconds;
				if (penaltyStartTime >= 0)
				{
					// A penaltyTime of 0 ends the penalty on the next tick.
					if (now - penaltyStartTime >= penaltyTime)
					{
						penaltyStartTime = -1;
						notify = CTotManagerArgs.Notify.PenaltyEnd;
					}
				}
				else if (pttOnTime >= 0 && totTime > 0)
				{
					// Expiry is checked before the alert, so a tick that is already past totTime
					// gives PenaltyStart and skips the alert. For totTime 60000 the alert comes at
					// 50000 ms; for 8000 it comes at 4000 ms.
					if (now - pttOnTime >= totTime)
					{
						pttOnTime = -1;
						penaltyStartTime = now;
						notify = CTotManagerArgs.Notify.PenaltyStart;
					}
					else if (!alerted && now - pttOnTime >= totTime - Math.Min(10000, totTime / 2))
					{
						// 満了 10 秒前 (TOT が短い時は半分) に警告
						alerted = true;
						notify = CTotManagerArgs.Notify.Alert;
					}
				}
			}
			// Events are raised after the lock is released, so handlers never run while it is
			// held.
			if (notify != CTotManagerArgs.Notify.Update)
			{
				Raise(notify);
			}
		}

		private void Raise(CTotManagerArgs.Notify notify)
		{
			OnNotify?.Invoke(this, new CTotManagerArgs(notify));
		}
	}
}
