// The radio link (issue 8): radio1 (this process) and radio2 (examples/AndroidHost child process) through the stand-in
// radio server. (The framer reading a size written by CPacketHeader is covered by Core/PacketTests.)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Android.App;
using Xamarin.Forms;
using Xunit;

using IpRadio.CustomControl;
using IpRadio.Dispatcher;
using IpRadio.Views;

namespace IpRadio.Tests
{
    /// <summary>
    /// Sharing the "App" collection keeps these tests from running in parallel with the other tests
    /// that use the same App and fixture.
    /// </summary>
    [Collection("App")]
    public class RadioTests
    {
        readonly AppFixture fx;

        public RadioTests(AppFixture fx)
        {
            this.fx = fx;
            // Logs radio1 in again for each test, because an earlier test may have left it logged
            // out.
            fx.LoginAs("radio1", "pass1");
        }

        // 話し声の代わり: 300 Hz から 3 kHz へ上がる音 (どの 0.25 秒も他と似ない)
        static short[] Sweep(int samples) => Enumerable.Range(0, samples)
            .Select(i => (short)(6000 * Math.Sin(2 * Math.PI * (300 * i / 8000.0 + 2700 * Math.Pow(i / 8000.0, 2) / (2 * samples / 8000.0))))).ToArray();

        /// <summary>
        /// Writes 16-bit mono 8000 Hz PCM samples as a WAV file with a unique name in the fixture
        /// folder and returns its path.
        /// </summary>
        string Wav(short[] pcm)
        {
            var path = Path.Combine(fx.Folder, Guid.NewGuid().ToString("N") + ".wav");
            using var w = new BinaryWriter(File.Create(path));
            // The RIFF size is 36 plus the data bytes: 4 bytes for "WAVE", 24 for the fmt chunk
            // and 8 for the data chunk header.
            w.Write("RIFF".ToCharArray()); w.Write(36 + pcm.Length * 2); w.Write("WAVEfmt ".ToCharArray()); w.Write(16);
            // Format 1 (PCM), 1 channel, 8000 samples per second, a byte rate of 16000 (8000 × 2),
            // a block align of 2 and 16 bits per sample.
            w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(pcm.Length * 2);
            foreach (var s in pcm) w.Write(s);
            return path;
        }

        static short[] Samples(string wav, int fromByte)
        {
            // A missing file counts as 44 zero bytes, so reading it from byte 0 yields 22 silent
            // samples instead of throwing.
            var bytes = File.Exists(wav) ? File.ReadAllBytes(wav) : new byte[44];
            return Enumerable.Range(0, Math.Max(0, bytes.Length - fromByte) / 2).Select(i => BitConverter.ToInt16(bytes, fromByte + i * 2)).ToArray();
        }

        // 聞こえた音の一番大きい 0.25 秒と、話した音との正規化相互相関の最大値
        static double Match(short[] heard, short[] said)
        {
            const int n = 2000;
            // Candidate windows start every 500 samples. heard.Length / 500 - 4 starts keep a
            // whole 2000-sample window (0.25 s at 8000 Hz) inside the recording. The window with
            // the largest energy wins, and start 0 is used when no window fits.
            int at = Enumerable.Range(0, Math.Max(0, heard.Length / 500 - 4)).Select(k => k * 500).OrderByDescending(s => heard.Skip(s).Take(n).Sum(x => (double)x * x)).FirstOrDefault();
            var h = heard.Skip(at).Take(n).Select(x => (double)x).ToArray();
            double hn = Math.Sqrt(h.Sum(x => x * x)), best = 0;
            // Slides the heard window over every offset of the spoken sweep. For 32000 samples
            // that is 30001 offsets of 2000 products each.
            for (int o = 0; o + n <= said.Length; o += 1)
            {
                double dot = 0, sn = 0;
                for (int i = 0; i < n; i++) { dot += h[i] * said[o + i]; sn += (double)said[o + i] * said[o + i]; }
                // Cosine of the two windows. The 1e-9 keeps a silent window from dividing by zero,
                // which gives 0 instead.
                best = Math.Max(best, dot / (hn * Math.Sqrt(sn) + 1e-9));
            }
            return best;
        }

        void Ptt(bool down) => fx.Ui(() =>
        {
            // Always uses startPage's PTT button, whichever page is currently shown.
            var ptt = fx.App.startPage.FindByName<PttButton>("pttButton");
            if (down) ptt.SendPressed(); else ptt.SendReleased();
        });

        /// <summary>
        /// Returns an empty string unless displayRecv exists and is visible.
        /// </summary>
        string RecvDisplay() => fx.Ui(() => fx.App.startPage.FindByName<Label>("displayRecv") is Label l && l.IsVisible ? l.Text ?? "" : "");

        /// <summary>
        /// Pre-order walk over LogicalChildren, so each element comes before its own children.
        /// </summary>
        static IEnumerable<Element> Descendants(Element element) => element.LogicalChildren.SelectMany(c => new[] { c }.Concat(Descendants(c)));

        [Fact]
        public void VoiceToAnIndividualIsPlayedThereAndAcknowledgedAndTheOtherTalksBack()
        {
            var other = fx.Other;
            Assert.Contains(fx.Server.List(), l => l.StartsWith("radio1/101") && l.Contains("registered=True"));
            // Dispatcher events are queued in a thread-safe collection, because they are raised
            // off the test thread.
            var events = new BlockingCollection<CDispatcherEvent.Type>();
            EventHandler<CDispatcherEvent> onEvent = (s, e) => events.Add(e.EventType);
            App.cDispatcher.DispatcherEventHandler += onEvent;
            try
            {
                // IdlistPage で radio2 を選ぶ
                fx.Ui(() => App.TransitionIdlistPage(fx.App.startPage));
                fx.Ui(() =>
                {
                    // The second ListView in the tree is taken as the individual list, and the row
                    // with DstID 102 is selected.
                    var indi = Descendants(fx.App.MainPage).OfType<ListView>().ElementAt(1);
                    indi.SelectedItem = indi.ItemsSource.Cast<IDListItem>().Single(i => i.DstID == 102);
                });
                Assert.Same(fx.App.startPage, fx.Ui(() => fx.App.MainPage));

                // Byte offset just past what radio2's speaker file held before the call, plus 44.
                // A 1044-byte file gives 522 samples and an offset of 1088.
                int heardFrom = Samples(other.SpeakerWav, 0).Length * 2 + 44;
                // 32000 samples: a four-second sweep at 8000 Hz.
                var said = Sweep(8000 * 4);
                // A GPS fix must exist before PTT so that a GPRMC sentence goes with the press;
                // the server log check at the end depends on it.
                Host.Location(35.6812, 139.7671);
                AppFixture.WaitFor(() => App.cDispatcher.gpsNmeaString?.StartsWith("$GPRMC") == true, 10, "a GPS fix");
                Host.MicWav = Wav(said);
                // Timing starts before the press, so the total hold stays at about 2 seconds,
                // however long radio2 takes to show the caller.
                var held = System.Diagnostics.Stopwatch.StartNew();
                Ptt(true);
                // 押している間 (2 秒) に radio2 の表示に話者が出る
                other.WaitScreen(s => s.Split('\n').Any(l => l.Contains("displayRecv") && l.Contains("radio1")), 20);
                Thread.Sleep(Math.Max(0, 2000 - (int)held.ElapsedMilliseconds));
                Ptt(false);

                AppFixture.WaitFor(() => events.Contains(CDispatcherEvent.Type.TacOk), 10, "TAC OK");
                short[] heard = null;
                // Waits for more than 8000 new samples (one second at 8000 Hz) louder than 500 in
                // radio2's speaker output.
                AppFixture.WaitFor(() => (heard = Samples(other.SpeakerWav, heardFrom)).Count(x => Math.Abs((int)x) > 500) > 8000, 20, "radio2's speaker");

                // 5 秒以内に radio2 が押すと radio1 へ返る
                Assert.DoesNotContain("error:", other.Send("press pttButton"));
                // radio2's press is answered on radio1's receive display, so the call went back to
                // the caller.
                AppFixture.WaitFor(() => RecvDisplay().Contains("radio2"), 20, "radio2 on radio1's display");
                other.Send("release pttButton");
                Assert.Contains(fx.ServerLog, l => l.StartsWith("radio radio2/102 voice indi/101 to [radio1/101]"));

                Assert.True(Match(heard, said) > 0.95); // G.711 を通った同じ音
                Assert.Contains(fx.ServerLog, l => l.StartsWith("radio radio1/101 gps ptt: $GPRMC,"));
            }
            finally
            {
                // Detaches the handler and clears the microphone file so that later tests are not
                // affected.
                App.cDispatcher.DispatcherEventHandler -= onEvent;
                Host.MicWav = null;
            }
        }

        [Fact]
        public void MessageSentThreeTimesArrivesOnce()
        {
            var other = fx.Other;
            int received = 0;
            EventHandler<CDispatcherEvent> onEvent = (s, e) => { if (e.EventType == CDispatcherEvent.Type.RecvMessage) Interlocked.Increment(ref received); };
            App.cDispatcher.DispatcherEventHandler += onEvent;
            try
            {
                // Baseline of messages the server relayed from radio2 to radio1; the wait below
                // looks for exactly three more.
                int relayed = fx.ServerLog.Count(l => l.StartsWith("radio radio2/102 message") && l.Contains("[radio1/101]"));
                other.Send("tap messageLink");
                other.Send("select MessagePicker 0");
                other.Send("press msgButton");
                other.Send("release msgButton");
                AppFixture.WaitFor(() => fx.ServerLog.Count(l => l.StartsWith("radio radio2/102 message") && l.Contains("[radio1/101]")) == relayed + 3, 20, "3 copies");
                AppFixture.WaitFor(() => received > 0, 10, "the message");
                Thread.Sleep(1000); // 3 つ目の写しも処理される
                // Three relayed copies raise a single RecvMessage event.
                Assert.Equal(1, received);
            }
            finally
            {
                App.cDispatcher.DispatcherEventHandler -= onEvent;
                // Puts radio2 back on its MainPage, whether or not the test passed.
                Assert.Contains("=== MainPage", other.Send("tap voiceLabel"));
            }
        }

        [Fact]
        public void TokenTheServerDidNotIssueIsRefusedAndTheAppGoesBackToLogin()
        {
            // 設定サーバーに届かず保存した設定で無線サーバーへつなぐ時、トークンはサーバーが知らないもの
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int deadPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The private cfgClient field is read by reflection so that its token can be replaced.
            var cfgClient = (CCfgClient)typeof(CDispatcher).GetField("cfgClient", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(App.cDispatcher);
            try
            {
                App.Settings.Set(CSettings.Name.auth_server, "127.0.0.1:" + deadPort, false);
                cfgClient.authToken = "not-issued-by-the-server";
                // The server's "reprov" remote control makes radio 101 reprovision, which tries
                // the unreachable settings server.
                fx.Server.SendRemoteControl(101, "reprov");

                // Two alerts in order: the provisioning error first, then the token error after
                // the saved settings are used. Each is accepted before the next one is awaited.
                var alert = fx.WaitAlert(30);
                Assert.Equal(IpRadio.Properties.Resources.IDS_STRING_PROVISIONING_ERROR_MESSAGE, alert.Message);
                alert.Answer(true);
                alert = fx.WaitAlert(60);
                Assert.Equal(IpRadio.Properties.Resources.IDS_STRING_TOKEN_ERROR_MESSAGE, alert.Message);
                alert.Answer(true);
                AppFixture.WaitFor(() => fx.Ui(() => fx.App.MainPage) is LoginPage, 10, "LoginPage");
                Assert.Contains(fx.ServerLog, l => l == "radio auth token -> failure");
                Assert.True(App.cDispatcher.IsTokenFailed);
            }
            finally
            {
                // Restores the settings-server address. The login that follows runs after the
                // finally block, so it runs only when the test passed.
                App.Settings.Set(CSettings.Name.auth_server, fx.ConfigAddress, false);
            }
            fx.LoginAs("radio1", "pass1");
        }
    }
}
