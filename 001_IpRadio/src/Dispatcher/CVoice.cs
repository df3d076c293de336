/*
 * Holds one block of 16-bit samples. Set decodes G.711 μ-law (one byte per sample) or
 * little-endian PCM (two bytes per sample); Get encodes back to either format after applying gain
 * and clamping. Mix sums up to five weighted voices into this block. The static helpers wrap raw
 * PCM bytes in a temporary CVoice, then run gain or a one-pole filter over it and return new
 * bytes.
 */
using System;

namespace IpRadio.Dispatcher
{
	/// <summary>
	/// 音声 1 ブロック (40ms)。内部は 8kHz 16bit モノラル PCM、回線上は G.711 μ-law
	/// </summary>
	public class CVoice
	{
		public enum Type
		{
			Pcm,
			G711,
		}

		private short[] samples = new short[0];

		public void Set(byte[] src, int offset, int length, Type type)
		{
			if (type == Type.G711)
			{
				// One μ-law byte per sample, so length bytes give length samples.
				samples = new short[length];
				for (int i = 0; i < length; i++)
				{
					samples[i] = UlawToLinear(src[offset + i]);
				}
			}
			else
			{
				// An odd trailing byte is ignored: 320 bytes give 160 samples.
				samples = new short[length / 2];
				Buffer.BlockCopy(src, offset, samples, 0, samples.Length * 2);
			}
		}

		public byte[] Get(Type type, double gain)
		{
			byte[] dst = new byte[type == Type.G711 ? samples.Length : samples.Length * 2];
			for (int i = 0; i < samples.Length; i++)
			{
				// Gain is applied before clamping: 20000 × 2 becomes 32767.
				short s = Saturate(samples[i] * gain);
				if (type == Type.G711)
				{
					dst[i] = LinearToUlaw(s);
				}
				else
				{
					dst[i * 2] = (byte)s;
					dst[i * 2 + 1] = (byte)(s >> 8);
				}
			}
			return dst;
		}

		public void Clear()
		{
			Array.Clear(samples, 0, samples.Length);
		}

		/// <summary>ピークレベル (0～1)</summary>
		public double GetLevel()
		{
			int peak = 0;
			foreach (short s in samples)
			{
				peak = Math.Max(peak, Math.Abs((int)s));
			}
			// A sample of -32768 gives 32768/32767, which is clamped to 1.
			return Math.Min(1.0, peak / 32767.0);
		}

		/// <summary>振幅の平均 (0～32767)</summary>
		public double GetAverage()
		{
			long sum = 0;
			foreach (short s in samples)
			{
				sum += Math.Abs((int)s);
			}
			// An empty block returns 0 instead of dividing by zero.
			return samples.Length == 0 ? 0 : (double)sum / samples.Length;
		}

		/// <summary>this = Σ v * g (null は無視)</summary>
		public void Mix(CVoice v1, double g1, CVoice v2, double g2, CVoice v3, double g3, CVoice v4, double g4, CVoice v5, double g5)
		{
			CVoice[] voices = { v1, v2, v3, v4, v5 };
			double[] gains = { g1, g2, g3, g4, g5 };
			// The output length is this block's current length: shorter inputs add nothing to the
			// tail and longer ones are cut. Sums go into a separate array, so this block can also
			// appear as an input.
			double[] sum = new double[samples.Length];
			for (int n = 0; n < voices.Length; n++)
			{
				for (int i = 0; voices[n] != null && i < Math.Min(sum.Length, voices[n].samples.Length); i++)
				{
					sum[i] += voices[n].samples[i] * gains[n];
				}
			}
			for (int i = 0; i < sum.Length; i++)
			{
				samples[i] = Saturate(sum[i]);
			}
		}

		public static byte[] ApplyGain(byte[] pcm, double gain)
		{
			CVoice voice = new CVoice();
			voice.Set(pcm, 0, pcm.Length, Type.Pcm);
			return voice.Get(Type.Pcm, gain);
		}

		/// <summary>高域通過 (一次, 約300Hz)</summary>
		public static byte[] Hpf(byte[] pcm)
		{
			// y[n] = 0.81·(y[n-1] + x[n] − x[n-1]); a constant input decays toward 0.
			return Filter(pcm, (x, xPrev, yPrev) => 0.81 * (yPrev + x - xPrev));
		}

		/// <summary>低域通過 (一次, 約3kHz)</summary>
		public static byte[] Lpf(byte[] pcm)
		{
			// Exponential smoothing: each output moves 70% of the way from the last output toward
			// the input.
			return Filter(pcm, (x, xPrev, yPrev) => yPrev + 0.70 * (x - yPrev));
		}

		private static byte[] Filter(byte[] pcm, Func<double, double, double, double> step)
		{
			CVoice voice = new CVoice();
			voice.Set(pcm, 0, pcm.Length, Type.Pcm);
			// Filter state starts at zero on every call, so each buffer is filtered independently
			// of the one before it.
			double xPrev = 0, yPrev = 0;
			for (int i = 0; i < voice.samples.Length; i++)
			{
				double x = voice.samples[i];
				yPrev = step(x, xPrev, yPrev);
				xPrev = x;
				// The stored sample is clamped, but yPrev keeps the unclamped value for the next
				// step.
				voice.samples[i] = Saturate(yPrev);
			}
			return voice.Get(Type.Pcm, 1.0);
		}

		private static short Saturate(double v)
		{
			// Math.Round rounds halves to even by default, so 2.5 becomes 2 and 3.5 becomes 4.
			return (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(v)));
		}

		// G.711 μ-law
		private const int BIAS = 0x84;
		private const int CLIP = 32635;

		private static byte LinearToUlaw(short pcm)
		{
			// Negative samples set bit 7 of the sign, taken from the top byte.
			int sign = (pcm >> 8) & 0x80;
			// The magnitude is capped at CLIP before adding BIAS, so the largest value,
			// 32635+132=32767, still fits in 15 bits; -32768 negates safely in int.
			int s = Math.Min(sign != 0 ? -pcm : pcm, CLIP) + BIAS;
			int exponent = 7;
			// The exponent is the position of the highest set bit from 14 down to 8, minus 7. For
			// pcm 1000: s=1132, highest bit 10, exponent 3, mantissa (1132>>6)&15=1, output
			// ~0x31=0xCE.
			for (int mask = 0x4000; (s & mask) == 0 && exponent > 0; mask >>= 1)
			{
				exponent--;
			}
			int mantissa = (s >> (exponent + 3)) & 0x0F;
			return (byte)~(sign | (exponent << 4) | mantissa);
		}

		private static short UlawToLinear(byte ulaw)
		{
			int u = ~ulaw & 0xFF;
			// Reverses the encoding: 0xCE gives u=0x31, ((1<<3)+132)<<3 − 132 = 988, so 1000 comes
			// back as 988.
			int s = ((((u & 0x0F) << 3) + BIAS) << ((u >> 4) & 0x07)) - BIAS;
			return (short)((u & 0x80) != 0 ? -s : s);
		}
	}
}
