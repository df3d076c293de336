// CDispatcher reaching the phone through the 002_Droid services (found by DependencyService) on the Android stand-in.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Android.App;
using Android.Telephony;
using Dalbeza.Voice.Service;
using IpRadio.Dispatcher;
using IpRadio.Services;
using Xamarin.Forms;
using Xunit;

namespace IpRadio.Tests
{
    public class DroidFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ipradio-droid-" + Guid.NewGuid().ToString("N"));
        public readonly CDispatcher Dispatcher;

        public DroidFixture()
        {
            Host.DataFolder = Folder;
            ThreadPool.SetMinThreads(32, 32); // CDispatcher.Open は長く走るタスクを幾つもスレッドプールに置く
            _ = typeof(Dalbeza.Droid.VoiceRecorderService).Assembly; // 002_Droid を読み込み、Dependency 属性を見つけられるようにする
            Xamarin.Forms.Application.Current ??= new Xamarin.Forms.Application();
            App.Settings ??= new CSettings();
            Dispatcher = new CDispatcher();
            Dispatcher.Initialize().Wait();
            // 無線サーバーの居ないループバックのポートへ (音声処理のタスクが動き出す)
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Assert.Equal(CDispatcher.DpResult.Ok, Dispatcher.Open("127.0.0.1", 0, "127.0.0.1", port));
            Dispatcher.MicCaptureVolumeChange(1.0);
        }

        public void Dispose()
        {
            Dispatcher.MicCaptureStop();
            Dispatcher.Close();
            Host.MicWav = null;
            Host.SpeakerWav = null;
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    public class DroidServiceTests : IClassFixture<DroidFixture>
    {
        readonly DroidFixture fx;
        public DroidServiceTests(DroidFixture fx) { this.fx = fx; }

        // 振幅 1/4 の 440 Hz
        static byte[] Pcm(int samples) => Enumerable.Range(0, samples).SelectMany(i => BitConverter.GetBytes((short)(8191 * Math.Sin(2 * Math.PI * 440 * i / 8000)))).ToArray();

        string Wav(byte[] pcm)
        {
            var path = Path.Combine(fx.Folder, Guid.NewGuid().ToString("N") + ".wav");
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF".ToCharArray()); w.Write(36 + pcm.Length); w.Write("WAVEfmt ".ToCharArray()); w.Write(16);
            w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(pcm.Length); w.Write(pcm);
            return path;
        }

        static void WaitFor(Func<bool> condition)
        {
            var until = DateTime.UtcNow.AddSeconds(5);
            while (!condition() && DateTime.UtcNow < until) Thread.Sleep(20);
            Assert.True(condition());
        }

        // CDispatcher が 200 ms ごとに知らせるマイクのレベル
        BlockingCollection<double> MicLevels(out EventHandler<CDispatcherEvent> handler)
        {
            var levels = new BlockingCollection<double>();
            handler = (s, e) => { if (e.EventType == CDispatcherEvent.Type.UpdateMicLevel) levels.Add(e.GetDouble()); };
            fx.Dispatcher.DispatcherEventHandler += handler;
            return levels;
        }

        [Fact]
        public void MicrophoneWavReachesDispatcherIn640ByteBlocks()
        {
            var pcm = Pcm(8000 * 5);
            var recorder = DependencyService.Get<IVoiceRecorderService>();
            var blocks = new BlockingCollection<byte[]>();
            EventHandler<byte[]> onInput = (s, b) => blocks.Add(b);
            recorder.OnVoiceInput += onInput;
            var levels = MicLevels(out var onEvent);
            try
            {
                Host.MicWav = Wav(pcm);
                Assert.True(fx.Dispatcher.MicCaptureStart());
                // 最初の 3 ブロックは VoiceRecorderService が捨てる
                for (int i = 0; i < 5; i++)
                {
                    Assert.True(blocks.TryTake(out var block, 2000));
                    Assert.Equal(pcm.Skip((3 + i) * 640).Take(640), block);
                }
                // 前のテストのレベルから下がる途中の値は読み飛ばす
                bool seen = false;
                WaitFor(() => seen = seen || (levels.TryTake(out var level, 100) && level > 0.24 && level < 0.26));
            }
            finally
            {
                recorder.OnVoiceInput -= onInput;
                fx.Dispatcher.DispatcherEventHandler -= onEvent;
                fx.Dispatcher.MicCaptureStop();
            }
        }

        [Fact]
        public void IncomingCallIsReportedAndStopsMicrophoneSending()
        {
            var phone = DependencyService.Get<IPhoneStateService>();
            var states = new BlockingCollection<DalbezaPhoneState>();
            var events = new BlockingCollection<CDispatcherEvent.Type>();
            EventHandler<DalbezaPhoneState> onState = (s, e) => states.Add(e);
            EventHandler<CDispatcherEvent> onCall = (s, e) => events.Add(e.EventType);
            phone.OnStateChange += onState;
            fx.Dispatcher.DispatcherEventHandler += onCall;
            var levels = MicLevels(out var onLevel);
            try
            {
                Host.MicWav = Wav(Pcm(8000 * 10));
                Assert.True(fx.Dispatcher.MicCaptureStart());
                WaitFor(() => fx.Dispatcher.GetMicLevelPercent() > 0);

                Host.PhoneCall(CallState.Ringing);
                Assert.True(states.TryTake(out var state, 2000));
                Assert.Equal(DalbezaPhoneState.Ringing, state);
                Assert.Equal(DalbezaPhoneState.Ringing, phone.GetCurrentState());
                WaitFor(() => events.Contains(CDispatcherEvent.Type.TelCalling));

                Host.PhoneCall(CallState.Offhook);
                Assert.True(states.TryTake(out state, 2000));
                Assert.Equal(DalbezaPhoneState.OffHook, state);
                Assert.Equal(DalbezaPhoneState.OffHook, phone.GetCurrentState());

                // 通話中のマイク音声は捨てられる
                Thread.Sleep(300);
                while (levels.TryTake(out _)) { }
                Thread.Sleep(500);
                Assert.Equal(0, fx.Dispatcher.GetMicLevelPercent());
                Assert.DoesNotContain(levels, l => l > 0);

                Host.PhoneCall(CallState.Idle);
                WaitFor(() => fx.Dispatcher.GetMicLevelPercent() > 0);
            }
            finally
            {
                Host.PhoneCall(CallState.Idle);
                phone.OnStateChange -= onState;
                fx.Dispatcher.DispatcherEventHandler -= onCall;
                fx.Dispatcher.DispatcherEventHandler -= onLevel;
                fx.Dispatcher.MicCaptureStop();
            }
        }

        [Fact]
        public void PlayedBeepIsWrittenToSpeakerWav()
        {
            var speaker = Path.Combine(fx.Folder, "speaker.wav");
            var tone = CBeep.GetBytes(CBeep.Type.Tone1);
            try
            {
                Host.SpeakerWav = speaker;
                Assert.True(fx.Dispatcher.VoicePlayerStart(false, false));
                Thread.Sleep(1100); // 出力切替直後の無音時間
                fx.Dispatcher.MessageBeepVolume(1.0);
                fx.Dispatcher.MessageBeepType(CBeep.Type.Tone1, true);
                WaitFor(() => File.Exists(speaker) && Contains(File.ReadAllBytes(speaker), tone));
            }
            finally
            {
                fx.Dispatcher.VoicePlayerStop();
                Host.SpeakerWav = null;
            }
            var wav = File.ReadAllBytes(speaker);
            Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
            Assert.Equal(8000, BitConverter.ToInt32(wav, 24));
            Assert.Equal(wav.Length - 44, BitConverter.ToInt32(wav, 40));
        }

        static bool Contains(byte[] data, byte[] part)
        {
            for (int i = 44; i + part.Length <= data.Length; i += 2)
                if (data.AsSpan(i, part.Length).SequenceEqual(part)) return true;
            return false;
        }

        [Fact]
        public void HardwarePttKeyBecomesPttEvent()
        {
            var ptt = DependencyService.Get<IPttEventService>();
            var keys = new BlockingCollection<PttEventArgs>();
            EventHandler<PttEventArgs> handler = (s, e) => keys.Add(e);
            ptt.OnKeyEvent += handler;
            try
            {
                Host.PttKey(true);
                Assert.True(keys.TryTake(out var down, 2000));
                Assert.Equal(PttEventArgs.KeyType.SpKey, down.keyType);
                Assert.Equal(PttEventArgs.State.Sendable, down.state);

                Host.PttKey(false);
                Assert.True(keys.TryTake(out var up, 2000));
                Assert.Equal(PttEventArgs.State.ReceiveOnly, up.state);
            }
            finally
            {
                ptt.OnKeyEvent -= handler;
            }
        }
    }
}
