/*
 * Plays a vibration pattern on a background task: even-indexed entries vibrate for that many ms,
 * odd-indexed entries only wait.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using CyviLix;

namespace IpRadio.Dispatcher
{
	/// <summary>
	/// バイブレーション (パターンは 振動ms, 休止ms, 振動ms ... の並び)
	/// </summary>
	public class CVibrate
	{
		public enum Type
		{
			OFF,
			Pattern1,
			Pattern2,
			Pattern3,
		}

		private static readonly int[][] patterns =
		{
			new int[0],
			new[] { 500 },
			new[] { 200, 200, 200 },
			new[] { 100, 100, 100, 100, 100 },
		};

		public void Vibrate(Type type)
		{
			// The enum value indexes the patterns array, so the enum order must match the rows; an
			// out-of-range value throws here.
			int[] pattern = patterns[(int)type];
			if (pattern.Length == 0)
			{
				return;
			}
			Task.Run(() =>
			{
				try
				{
					for (int i = 0; i < pattern.Length; i++)
					{
						if (i % 2 == 0)
						{
							Vibration.Vibrate(TimeSpan.FromMilliseconds(pattern[i]));
						}
						// Sleeping through the vibration as well keeps the steps in sequence:
						// Pattern2 runs 200 on, 200 off, 200 on, which takes 600 ms.
						Thread.Sleep(pattern[i]);
					}
				}
				catch (Exception ex)
				{
					DBG.MSG("CVibrate.Vibrate - Exception {0}\n", ex.Message);
				}
			});
		}
	}
}
