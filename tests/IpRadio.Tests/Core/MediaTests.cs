/*
 * Tests CVoice conversion between 16-bit PCM and G.711, its mixing and gain limits, and the notify
 * order and timing of CTotManager. Audio is built as samples and turned into bytes with Pcm. The
 * timer test records each notification with its time since PttOn and checks the sequence and the
 * gaps after stopping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using IpRadio.Dispatcher;
using Xunit;
using N = IpRadio.Dispatcher.CTotManagerArgs.Notify;

namespace IpRadio.Tests.Core
{
    public class MediaTests
    {
        /// <summary>
        /// Each sample becomes two bytes in the machine's byte order, through BitConverter.
        /// </summary>
        static byte[] Pcm(IEnumerable<short> samples) => samples.SelectMany(s => BitConverter.GetBytes(s)).ToArray();

        [Fact]
        public void G711KeepsAToneWithinMuLawErrorAndMixSaturates()
        {
            // This is 320 samples of a 1 kHz sine sampled at 8000 Hz with amplitude 20000, so 640
            // bytes.
            short[] tone = Enumerable.Range(0, 320).Select(i => (short)(20000 * Math.Sin(2 * Math.PI * 1000 * i / 8000.0))).ToArray();
            var voice = new CVoice();
            voice.Set(Pcm(tone), 0, 640, CVoice.Type.Pcm);
            byte[] ulaw = voice.Get(CVoice.Type.G711, 1.0);
            // G.711 uses one byte per sample, so 320 bytes.
            Assert.Equal(320, ulaw.Length);

            var decoded = new CVoice();
            decoded.Set(ulaw, 0, ulaw.Length, CVoice.Type.G711);
            byte[] back = decoded.Get(CVoice.Type.Pcm, 1.0);
            for (int i = 0; i < 320; i++)
            {
                short s = BitConverter.ToInt16(back, i * 2);
                // The allowed error grows with amplitude. For a sample of 20000 it is 20000/16 + 8
                // = 1258.
                Assert.InRange(Math.Abs(s - tone[i]), 0, Math.Abs(tone[i]) / 16 + 8);   // mu-law: about 4 bits of mantissa
            }
            var silence = new CVoice();
            silence.Set(new byte[640], 0, 640, CVoice.Type.Pcm);
            Assert.All(silence.Get(CVoice.Type.G711, 1.0), b => Assert.Equal(0xFF, b));   // the clear-down frame's silence

            var loud = new CVoice();
            loud.Set(Pcm(Enumerable.Repeat((short)30000, 320)), 0, 640, CVoice.Type.Pcm);
            var mix = new CVoice();
            mix.Set(new byte[640], 0, 640, CVoice.Type.Pcm);
            mix.Mix(loud, 1.0, loud, 1.0, null, 1.0, null, 1.0, null, 1.0);
            // Mixing 30000 with 30000 gives 60000, which clips to 32767, and a full-scale mix
            // reads a level of 1.0.
            Assert.Equal(short.MaxValue, BitConverter.ToInt16(mix.Get(CVoice.Type.Pcm, 1.0), 0));
            Assert.Equal(1.0, mix.GetLevel(), 3);
            // A gain of -2.0 turns 30000 into -60000, which clamps to -32768.
            Assert.Equal(short.MinValue, BitConverter.ToInt16(loud.Get(CVoice.Type.Pcm, -2.0), 0));
        }

        [Fact]
        public void TotGivesAlertThenPenaltyStartAtExpiryThenPenaltyEnd()
        {
            var tot = new CTotManager();
            var seen = new List<(N notify, long ms)>();
            var sw = Stopwatch.StartNew();
            tot.OnNotify += (s, e) => { lock (seen) seen.Add((e.notify, sw.ElapsedMilliseconds)); };
            // The timing checks below treat these as 800 ms to expiry and a 300 ms penalty.
            tot.Setup(800, 300);
            tot.Start();
            // Start raises exactly one None notification before returning.
            Assert.Equal(N.None, seen.Single().notify);   // CDispatcher starts in penalty until it hears None

            // Restarting the stopwatch measures every later notification from PttOn.
            sw.Restart();
            tot.PttOn();
            var deadline = Stopwatch.StartNew();
            // Polls for PenaltyEnd for up to 5 seconds, then stops the timer.
            while (!seen.Any(x => x.notify == N.PenaltyEnd) && deadline.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(20);
            }
            tot.Stop();

            lock (seen)
            {
                Assert.Equal(new[] { N.None, N.Alert, N.PenaltyStart, N.PenaltyEnd }, seen.Select(x => x.notify));
                // The alert must come before the 800 ms expiry, and the penalty must start at or
                // after it with up to 1.7 s of slack.
                Assert.InRange(seen[1].ms, 0, 799);
                Assert.InRange(seen[2].ms, 800, 2500);
                // PenaltyEnd must follow PenaltyStart by at least the 300 ms penalty.
                Assert.InRange(seen[3].ms - seen[2].ms, 300, 2000);
            }
        }
    }
}
