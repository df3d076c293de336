/*
 * Builds tone PCM once in Initialize and hands out copies by tone type. GetBytes returns null
 * until Initialize has run.
 */
using System;
using System.Collections.Generic;

namespace IpRadio.Dispatcher
{
	/// <summary>
	/// ビープ音 (8kHz 16bit モノラル PCM を合成)
	/// </summary>
	public class CBeep
	{
		public enum Type
		{
			Tone1,
			Tone2,
			Tone3,
			Error1,
			Error2,
			TacTone,
		}

		private static Dictionary<Type, byte[]> tones;

		public static void Initialize()
		{
			// { 周波数(Hz, 0:無音), 長さ(ms) } の並び
			tones = new Dictionary<Type, byte[]>
			{
				{ Type.Tone1,   Make(1000, 200) },
				{ Type.Tone2,   Make(800, 200) },
				{ Type.Tone3,   Make(1000, 100, 1500, 100) },
				{ Type.Error1,  Make(480, 100, 0, 60, 480, 100) },
				{ Type.Error2,  Make(400, 300) },
				{ Type.TacTone, Make(2000, 80, 0, 40, 2000, 80) },
			};
		}

		public static byte[] GetBytes(Type type)
		{
			if (tones == null || !tones.TryGetValue(type, out byte[] pcm))
			{
				return null;
			}
			// The clone lets callers change the buffer, for example to apply gain, without
			// altering the stored tone.
			return (byte[])pcm.Clone();
		}

		private static byte[] Make(params int[] segments)
		{
			List<byte> pcm = new List<byte>();
			for (int n = 0; n < segments.Length; n += 2)
			{
				// At 8 kHz there are 8 samples per millisecond, so 200 ms gives 1600 samples, or
				// 3200 bytes.
				int count = segments[n + 1] * 8;
				for (int i = 0; i < count; i++)
				{
					// Amplitude is 70% of full scale; a frequency of 0 gives sin(0)=0 for every
					// sample, which is silence.
					short s = (short)(0.7 * short.MaxValue * Math.Sin(2 * Math.PI * segments[n] * i / 8000.0));
					// Low byte first makes the samples 16-bit little-endian.
					pcm.Add((byte)s);
					pcm.Add((byte)(s >> 8));
				}
			}
			return pcm.ToArray();
		}
	}
}
