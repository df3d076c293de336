// CDispatcher reaching the phone through the 002_Droid services (found by DependencyService) on the Android stand-in.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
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
    [Collection("App")]
    public class DroidServiceTests
    {
        readonly AppFixture fx;
        /// <summary>
        /// The app's single CDispatcher is shared by every test in the App collection, so each test
        /// unhooks its handlers and stops what it started in finally.
        /// </summary>
        static CDispatcher Dispatcher => App.cDispatcher;

        // 無線サーバーにつながったアプリ (音声処理のタスクが動いている)
        public DroidServiceTests(AppFixture fx)
        {
            this.fx = fx;
            // xUnit builds a new instance for each test, so this login runs before every test.
            fx.LoginAs("radio1", "pass1");
        }

        // 振幅 1/4 の 440 Hz
        static byte[] Pcm(int samples) => Enumerable.Range(0, samples).SelectMany(i => BitConverter.GetBytes((short)(8191 * Math.Sin(2 * Math.PI * 440 * i / 8000)))).ToArray();

        string Wav(byte[] pcm)
        {
            // A fresh name in the fixture folder, so no two tests share a microphone file.
            var path = Path.Combine(fx.Folder, Guid.NewGuid().ToString("N") + ".wav");
            using var w = new BinaryWriter(File.Create(path));
            // A 44-byte RIFF header for mono 16-bit PCM at 8000 Hz, with byte rate 16000 and block
            // align 2; the RIFF size is 36 plus the data size.
            w.Write("RIFF".ToCharArray()); w.Write(36 + pcm.Length); w.Write("WAVEfmt ".ToCharArray()); w.Write(16);
            w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(pcm.Length); w.Write(pcm);
            return path;
        }

        static void WaitFor(Func<bool> condition) => AppFixture.WaitFor(condition, 20);

        // CDispatcher が 200 ms ごとに知らせるマイクのレベル
        BlockingCollection<double> MicLevels(out EventHandler<CDispatcherEvent> handler)
        {
            var levels = new BlockingCollection<double>();
            // Only UpdateMicLevel events are kept, as the event's double value.
            handler = (s, e) => { if (e.EventType == CDispatcherEvent.Type.UpdateMicLevel) levels.Add(e.GetDouble()); };
            Dispatcher.DispatcherEventHandler += handler;
            return levels;
        }

        [Fact]
        public void MicrophoneWavReachesDispatcherIn640ByteBlocks()
        {
            // Five seconds at 8000 samples a second is 80000 bytes, well past the eight 640-byte
            // blocks read here.
            var pcm = Pcm(8000 * 5);
            var recorder = DependencyService.Get<IVoiceRecorderService>();
            var blocks = new BlockingCollection<byte[]>();
            EventHandler<byte[]> onInput = (s, b) => blocks.Add(b);
            recorder.OnVoiceInput += onInput;
            var levels = MicLevels(out var onEvent);
            try
            {
                // Full capture volume, so the reported level should equal the tone's amplitude,
                // 8191 / 32768 or about 0.25.
                Dispatcher.MicCaptureVolumeChange(1.0);
                Host.MicWav = Wav(pcm);
                Assert.True(Dispatcher.MicCaptureStart());
                // 最初の 3 ブロックは VoiceRecorderService が捨てる
                for (int i = 0; i < 5; i++)
                {
                    // Each block must arrive within 2 s of the previous one.
                    Assert.True(blocks.TryTake(out var block, 2000));
                    // Block i starts at byte (3 + i) * 640, so the first block received starts at
                    // 1920; 640 bytes are 320 samples, or 40 ms at 8000 Hz.
                    Assert.Equal(pcm.Skip((3 + i) * 640).Take(640), block);
                }
                // 前のテストのレベルから下がる途中の値は読み飛ばす
                bool seen = false;
                // seen stays true once any level between 0.24 and 0.26 arrives; each poll waits up
                // to 100 ms for one level.
                WaitFor(() => seen = seen || (levels.TryTake(out var level, 100) && level > 0.24 && level < 0.26));
            }
            finally
            {
                recorder.OnVoiceInput -= onInput;
                Dispatcher.DispatcherEventHandler -= onEvent;
                // Capture is stopped only after both handlers are removed, so no stray events
                // reach this test's collections.
                Dispatcher.MicCaptureStop();
                App.DispatcherCtrl.VoiceRecorderVolumeChange(); // 設定のマイク音量に戻す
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
            Dispatcher.DispatcherEventHandler += onCall;
            var levels = MicLevels(out var onLevel);
            try
            {
                // Ten seconds of tone, so the microphone still hears sound through the ringing,
                // off-hook and idle steps.
                Host.MicWav = Wav(Pcm(8000 * 10));
                Assert.True(Dispatcher.MicCaptureStart());
                // Sound must be going out before the call starts, so the zero level later on comes
                // from the call.
                WaitFor(() => Dispatcher.GetMicLevelPercent() > 0);

                Host.PhoneCall(CallState.Ringing);
                // Ringing must reach both the phone service's event and its current state, and the
                // dispatcher must raise TelCalling.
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
                // Drains the levels queued so far, so only the levels reported during the next 500
                // ms are checked.
                while (levels.TryTake(out _)) { }
                Thread.Sleep(500);
                Assert.Equal(0, Dispatcher.GetMicLevelPercent());
                Assert.DoesNotContain(levels, l => l > 0);

                // Back to idle, the level rises again, showing that sending resumes after the
                // call.
                Host.PhoneCall(CallState.Idle);
                WaitFor(() => Dispatcher.GetMicLevelPercent() > 0);
            }
            finally
            {
                // Idle again in finally, so a failed assertion does not leave the shared app
                // inside a call.
                Host.PhoneCall(CallState.Idle);
                phone.OnStateChange -= onState;
                Dispatcher.DispatcherEventHandler -= onCall;
                Dispatcher.DispatcherEventHandler -= onLevel;
                Dispatcher.MicCaptureStop();
            }
        }

        [Fact]
        public void PlayedBeepIsWrittenToSpeakerWav()
        {
            var speaker = Path.Combine(fx.Folder, "speaker.wav");
            // The Tone1 bytes that must turn up inside the speaker file.
            var tone = CBeep.GetBytes(CBeep.Type.Tone1);
            try
            {
                Host.SpeakerWav = speaker;
                Assert.True(Dispatcher.VoicePlayerStart(false, false));
                Thread.Sleep(1100); // 出力切替直後の無音時間
                Dispatcher.MessageBeepVolume(1.0);
                Dispatcher.MessageBeepType(CBeep.Type.Tone1, true);
                // Waits until the tone's bytes appear after the WAV header, checked at 16-bit
                // sample steps.
                WaitFor(() => File.Exists(speaker) && Contains(File.ReadAllBytes(speaker), tone));
            }
            finally
            {
                Host.SpeakerWav = null;
                App.DispatcherCtrl.VoicePlayerStart(null); // アプリの出力に戻す
            }
            // The header is read after the player is switched back; a file of 44 + n bytes must
            // hold 36 + n at offset 4, 8000 at offset 24 and n at offset 40.
            var wav = File.ReadAllBytes(speaker);
            Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
            Assert.Equal(8000, BitConverter.ToInt32(wav, 24));
            Assert.Equal(wav.Length - 44, BitConverter.ToInt32(wav, 40));
        }

        [Fact]
        public void StoppedPlayerLeavesTheCallVolumeAloneAndRecorderWithoutTheMicrophoneReportsError()
        {
            var audio = (Android.Media.AudioManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.AudioService);
            // Both stream volumes are saved to be put back in finally.
            int music = audio.GetStreamVolume(Android.Media.Stream.Music), call = audio.GetStreamVolume(Android.Media.Stream.VoiceCall);
            // The app's own player is stopped so that a separate VoicePlayerService can be started
            // and stopped on its own.
            Dispatcher.VoicePlayerStop();
            try
            {
                // 通常モードの再生は通話音量を音楽の音量に合わせる。止めた後は何も変えない
                var player = new Dalbeza.Droid.VoicePlayerService();
                player.EnableSpeakerphone(false, false);
                player.Start();
                player.Stop();
                // The call volume is set to 5 and music to 3 only after the stop; 2.5 s later the
                // call volume must still be 5, not the music volume.
                audio.SetStreamVolume(Android.Media.Stream.VoiceCall, 5, 0);
                audio.SetStreamVolume(Android.Media.Stream.Music, 3, 0);
                Thread.Sleep(2500);
                Assert.Equal(5, audio.GetStreamVolume(Android.Media.Stream.VoiceCall));
            }
            finally
            {
                audio.SetStreamVolume(Android.Media.Stream.Music, music, 0);
                audio.SetStreamVolume(Android.Media.Stream.VoiceCall, call, 0);
                App.DispatcherCtrl.VoicePlayerStart(null);
            }

            // The permission set is changed under its own lock, and the permission is added back
            // in finally.
            lock (Host.Granted) Host.Granted.Remove(Android.Manifest.Permission.RecordAudio);
            try
            {
                // Without the record-audio permission, Start reports Error.
                Assert.Equal(DalbezaVoiceRecorderState.Error, new Dalbeza.Droid.VoiceRecorderService().Start());
            }
            finally
            {
                lock (Host.Granted) Host.Granted.Add(Android.Manifest.Permission.RecordAudio);
            }
        }

        static bool Contains(byte[] data, byte[] part)
        {
            // Starts past the 44-byte header and steps by 2, so only matches on a 16-bit sample
            // boundary count.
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
                // A key press must give one Down event of type Ptt within 2 s, and the release an
                // Up event.
                Assert.True(keys.TryTake(out var down, 2000));
                Assert.Equal(PttEventArgs.KeyType.Ptt, down.keyType);
                Assert.Equal(PttEventArgs.State.Down, down.state);

                Host.PttKey(false);
                Assert.True(keys.TryTake(out var up, 2000));
                Assert.Equal(PttEventArgs.State.Up, up.state);
            }
            finally
            {
                ptt.OnKeyEvent -= handler;
            }
        }
    }
}
