/*
 * Drives the logged-in app through its pages by finding views by name and sending taps, presses
 * and setting changes on the UI thread, then checks the dispatcher, the settings, the server's log
 * and the other radio's screen and speaker. All tests share one app through the App collection, so
 * each logs in first and puts back, mostly in finally, the page, settings, provisioning and host
 * inputs it changed. Provision rewrites the server's copy of radio1's config and waits for the
 * remote reprov and a new registration; Configure goes through ConfigPage and back. Sounded and
 * ToneWav read and write 8000 Hz 16-bit mono WAV files.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Media;
using Android.Telephony;
using Xamarin.Forms;
using Xunit;

using IpRadio.CustomControl;
using IpRadio.Dispatcher;
using IpRadio.Services;
using IpRadio.Views;
using Resx = IpRadio.Properties.Resources;

namespace IpRadio.Tests
{
    // MainPage, ConfigPage and the menu as a user runs them: talk, settings, about, logout, phone state, pause
    [Collection("App")]
    public class MainJobsTests
    {
        readonly AppFixture fx;
        readonly App app;

        public MainJobsTests(AppFixture fixture)
        {
            fx = fixture;
            fx.LoginAs("radio1", "pass1");
            // The app is taken only after the login.
            app = fx.App;
        }

        /// <summary>
        /// Looks up a named view on whatever page is the main page now, on the UI thread.
        /// </summary>
        T On<T>(string name) where T : class => fx.Ui(() => app.MainPage.FindByName<T>(name));

        // a finger on the view (or on the label with this text): the nearest view that takes taps
        void Tap(string nameOrText) => fx.Ui(() =>
        {
            // A view name is tried first; otherwise the first Label under the page with this exact
            // text, searched depth first.
            Element e = app.MainPage.FindByName<Element>(nameOrText) ?? Descendants(app.MainPage).OfType<Label>().First(l => l.Text == nameOrText);
            // Climbs through parents until a view with a TapGestureRecognizer is found and fires
            // the first one; if none exists, the walk runs past the root and throws.
            for (; ; e = e.Parent)
            {
                if (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer tap) { tap.SendTapped(v); return; }
            }
        });

        /// <summary>
        /// Each child comes before its own descendants, so matches are found in the order of the
        /// logical tree.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Element> Descendants(Element element) =>
            element.LogicalChildren.SelectMany(c => new[] { c }.Concat(Descendants(c)));

        /// <summary>
        /// The button is always taken from startPage, whatever page is showing.
        /// </summary>
        void Ptt(bool press) => fx.Ui(() => { var b = app.startPage.FindByName<PttButton>("pttButton"); if (press) b.SendPressed(); else b.SendReleased(); });

        void OpenConfig()
        {
            // Starts from startPage, so the menu is reached the same way each time.
            fx.Ui(() => App.SetMainPage(app.startPage));
            Tap("ReturnButton");
            Tap("ConfigItem");
            Assert.IsType<ConfigPage>(fx.Ui(() => app.MainPage));
        }

        // a switch, an entry (then completed) or a picker (index) on the page, as a user sets it
        void Set(string name, object value) => fx.Ui(() =>
        {
            var view = app.MainPage.FindByName<View>(name);
            // The value must suit the view: bool for a Switch, an int index for a Picker, a string
            // for an Entry, or the cast throws.
            if (view is Switch sw) sw.IsToggled = (bool)value;
            else if (view is Picker picker) picker.SelectedIndex = (int)value;
            else { var entry = (Entry)view; entry.Text = (string)value; entry.SendCompleted(); }
        });

        // ConfigPage from the menu, these settings, then back to MainPage
        void Configure(params (string name, object value)[] changes)
        {
            OpenConfig();
            foreach (var (name, value) in changes) Set(name, value);
            fx.Ui(() => App.SetMainPage(app.startPage));
        }

        /// <summary>
        /// Counts the voice lines the server logged for radio1 with ID 101.
        /// </summary>
        int Voices() => fx.ServerLog.Count(l => l.StartsWith("radio radio1/101 voice"));

        // the server's data for radio1 plus these lines, applied as the server's remote "reprov" makes the radio apply it;
        // then the radio registers again (its link sends the token at most once each 10 s)
        void Provision(params string[] lines)
        {
            // Always starts from the test data's original config, so Provision() with no lines
            // restores it.
            var original = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "appconfig_radio1.cfg"));
            File.WriteAllText(Path.Combine(fx.Folder, "server", "appconfig_radio1.cfg"), original + string.Concat(lines.Select(l => l + "\n")));
            // Registrations counted before the reprov, so a new one can be told apart.
            int registrations = fx.ServerLog.Count(l => l.StartsWith("radio radio1/101 registration"));
            using var applied = new ManualResetEventSlim();
            EventHandler<CProvConfig> onApplied = (s, e) => applied.Set();
            App.cDispatcher.OnEventUpdateProvisioning += onApplied;
            try
            {
                // A zero result from SendRemoteControl fails the test.
                Assert.NotEqual(0, fx.Server.SendRemoteControl(101, "reprov"));
                // Waits up to 30 s for the dispatcher's provisioning update event.
                Assert.True(applied.Wait(30000), "reprov");
            }
            finally
            {
                App.cDispatcher.OnEventUpdateProvisioning -= onApplied;
            }
            // Both a new registration line and IsRegist must hold within 30 s.
            AppFixture.WaitFor(() => fx.ServerLog.Count(l => l.StartsWith("radio radio1/101 registration")) > registrations && App.cDispatcher.IsRegist(), 30, "registration");
        }

        // the speaker played sound (not only silence) after this many bytes of its WAV
        static bool Sounded(string wav, long from)
        {
            if (!File.Exists(wav)) return false;
            var bytes = File.ReadAllBytes(wav);
            // Starts at the later of from and the 44-byte header, rounded down to even, and looks
            // for any sample above 1000 in size; from = 45 starts at 44.
            for (long i = Math.Max(from, 44) & ~1L; i + 1 < bytes.Length; i += 2) if (Math.Abs(BitConverter.ToInt16(bytes, (int)i)) > 1000) return true;
            return false;
        }

        static string ToneWav(string folder, int seconds)
        {
            var path = Path.Combine(folder, "tone" + seconds + ".wav");
            using var w = new BinaryWriter(File.Create(path));
            // n samples of a 440 Hz tone at amplitude 9000; 2 s gives 16000 samples and 32000 data
            // bytes.
            int n = 8000 * seconds;
            // The u8 literals write the ASCII bytes as they are, with no length prefix.
            w.Write("RIFF"u8); w.Write(36 + n * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(n * 2);
            for (int i = 0; i < n; i++) w.Write((short)(9000 * Math.Sin(2 * Math.PI * 440 * i / 8000)));
            return path;
        }

        [Fact]
        public void PttButtonTalksToTheOtherRadio()
        {
            fx.Other.Send("tap voiceLabel");
            // Bytes already in radio2's speaker file, so only sound added after this counts.
            long heard = File.Exists(fx.Other.SpeakerWav) ? new FileInfo(fx.Other.SpeakerWav).Length : 0;
            fx.Ui(() => App.SetMainPage(app.startPage));
            Host.MicWav = ToneWav(fx.Folder, 5);
            try
            {
                Ptt(true);
                // Pressing changes the button image at once.
                Assert.Equal("PttOnButton.png", On<PttButton>("pttButton").Source?.ToString());
                AppFixture.WaitFor(() => On<Image>("sendGaugeImage").Source?.ToString() != "level0.png", 10, "the send level");
                // The other radio's screen must show the receiving text, radio1's name and a
                // receive gauge.
                fx.Other.WaitScreen(s => s.Contains("label displayRecv \"" + Resx.IDS_STRING_RECEIVING) && s.Contains("radio1") && s.Contains("recvGaugeImage (recv_level"));
                // More than 8000 new bytes, half a second of 8000 Hz 16-bit audio, must reach
                // radio2's speaker file.
                AppFixture.WaitFor(() => new FileInfo(fx.Other.SpeakerWav).Length > heard + 8000, 10, "radio2's speaker");
            }
            finally
            {
                Ptt(false);
                Host.MicWav = null;
            }
            Assert.False(App.cDispatcher.IsPttPush());
            AppFixture.WaitFor(() => On<PttButton>("pttButton").Source?.ToString() == "PttOffButton.png");
        }

        [Fact]
        public void HardwarePttKeyTalksAndOneTouchModeTogglesOnEachRelease()
        {
            fx.Ui(() => App.SetMainPage(app.startPage));
            // Voice lines before the key press, so a new one shows the key sent voice.
            int voices = Voices();
            Host.PttKey(true);
            AppFixture.WaitFor(() => App.cDispatcher.IsPttPush(), 5, "PTT on from the key");
            AppFixture.WaitFor(() => Voices() > voices, 5, "voice at the server");
            Host.PttKey(false);
            AppFixture.WaitFor(() => !App.cDispatcher.IsPttPush(), 5, "PTT off from the key");

            // Turns the one-touch switch on; button releases then toggle sending.
            Configure(("pttTogglSw", true));
            try
            {
                // With toggle on, a press alone does nothing and the release turns sending on; the
                // next press and release turn it off.
                Ptt(true);
                Assert.False(App.cDispatcher.IsPttPush());
                Ptt(false);
                Assert.True(App.cDispatcher.IsPttPush());
                Ptt(true);
                Ptt(false);
                Assert.False(App.cDispatcher.IsPttPush());

                // The hardware key turns sending on at the press, its release leaves it on, and
                // the next press turns it off.
                Host.PttKey(true);
                AppFixture.WaitFor(() => App.cDispatcher.IsPttPush(), 5, "PTT on from the key");
                Host.PttKey(false);
                Thread.Sleep(300);
                Assert.True(App.cDispatcher.IsPttPush());
                Host.PttKey(true);
                AppFixture.WaitFor(() => !App.cDispatcher.IsPttPush(), 5, "PTT off from the second key press");
                Host.PttKey(false);
            }
            finally
            {
                // Turns toggle mode off again even after a failure.
                Configure(("pttTogglSw", false));
            }
        }

        [Fact]
        public void TxInhibitAndMissingDestinationRefusePttWithTheirMessages()
        {
            fx.Ui(() => App.SetMainPage(app.startPage));
            try
            {
                // tx_inhibit=on prefixes the send label with the inhibit text and disables the
                // button image, and a press is refused.
                Provision("tx_inhibit=on");
                AppFixture.WaitFor(() => On<Label>("displaySend").Text.StartsWith(Resx.IDS_STRING_TX_INHIBIT + " "));
                Assert.Equal("PttOffButton_disable.png", On<PttButton>("pttButton").Source?.ToString());
                Ptt(true);
                Assert.False(App.cDispatcher.IsPttPush());
                Ptt(false);

                // Provision starts from the original file each time, so tx_inhibit is off again
                // here and only standby_call=off applies.
                Provision("standby_call=off");
                AppFixture.WaitFor(() => On<Label>("displaySend").Text == Resx.IDS_STRING_NO_DESTINATION);
                Assert.Equal("PttOffButton_disable.png", On<PttButton>("pttButton").Source?.ToString());
                Host.PttKey(true);
                Thread.Sleep(300);
                Assert.False(App.cDispatcher.IsPttPush());
                Host.PttKey(false);
            }
            finally
            {
                // No lines, so the original provisioning comes back.
                Provision();
            }
            AppFixture.WaitFor(() => On<PttButton>("pttButton").Source?.ToString() == "PttOffButton.png");
        }

        [Fact]
        public void TotAlertsThenEndsSendingAndThePenaltyBeepsWithoutSending()
        {
            var speaker = Path.Combine(fx.Folder, "tot.wav");
            long Heard() => File.Exists(speaker) ? new FileInfo(speaker).Length : 0;
            fx.Ui(() => App.SetMainPage(app.startPage));
            // A 4 s TOT and a penalty of 20; from now on the beeps are caught in tot.wav.
            Provision("tot=4", "penalty=20");
            Host.SpeakerWav = speaker;
            try
            {
                Ptt(true);
                // After 1 s of sending the speaker length is taken; the alert must sound within 3
                // s while sending goes on, and sending must end within 5 s.
                Thread.Sleep(1000);
                long before = Heard();
                AppFixture.WaitFor(() => Sounded(speaker, before), 3, "the TOT alert beep");
                Assert.True(App.cDispatcher.IsPttPush());
                AppFixture.WaitFor(() => !App.cDispatcher.IsPttPush(), 5, "the end of sending at TOT");
                AppFixture.WaitFor(() => On<PttButton>("pttButton").Source?.ToString() == "PttOffButton.png");
                Ptt(false);

                // One second after the TOT end, a new press falls in the penalty: within 2 s the
                // speaker sounds but the server logs no new voice.
                Thread.Sleep(1000);
                int voices = Voices();
                before = Heard();
                Ptt(true);
                Thread.Sleep(2000);
                Assert.True(Sounded(speaker, before), "the penalty beep");
                Assert.Equal(voices, Voices());
            }
            finally
            {
                Ptt(false);
                Host.SpeakerWav = null;
                Provision();
            }
        }

        [Fact]
        public void VoxWithAHeadsetSendsWhileTheMicrophoneHearsSound()
        {
            Host.WiredHeadset = true;
            try
            {
                // VOX on with threshold 1000, below the 9000 amplitude of the tone.
                Configure(("VoxSw", true), ("voxLevelEntry", "1000"));
                Assert.True(App.cDispatcher.IsVox());
                Assert.True(On<Label>("displayVox").IsVisible);

                int voices = Voices();
                Host.MicWav = ToneWav(fx.Folder, 2);
                AppFixture.WaitFor(() => App.cDispatcher.IsPttPush(), 5, "VOX on");
                AppFixture.WaitFor(() => Voices() > voices, 5, "voice at the server");
                // The 2 s tone ends, so VOX must stop sending within 10 s.
                AppFixture.WaitFor(() => !App.cDispatcher.IsPttPush(), 10, "VOX off after the sound");
            }
            finally
            {
                Host.MicWav = null;
                Host.WiredHeadset = false;
                // Puts VOX back off with level 30.
                Configure(("VoxSw", false), ("voxLevelEntry", "30"));
            }
        }

        [Fact]
        public void SpeakerphoneButtonSwitchesTheOutputAndTheProximitySensor()
        {
            var audio = (AudioManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.AudioService);
            fx.Ui(() => App.SetMainPage(app.startPage));
            // The current hands-free setting; each tap flips it.
            bool handsFree = (bool)App.Settings.Get(CSettings.Name.hands_free_sw);
            Host.Proximity = 1f;
            try
            {
                for (int i = 0; i < 2; i++)
                {
                    Tap("SpeakerPhoneButton");
                    handsFree = !handsFree;
                    Assert.Equal(handsFree, (bool)App.Settings.Get(CSettings.Name.hands_free_sw));
                    // Hands-free on means the proximity sensor is off, the screen is on, and the
                    // speakerphone follows within 5 s.
                    Assert.Equal(handsFree, !DependencyService.Get<IProximitySensorService>().Enabled);
                    Assert.Equal(handsFree, Host.ScreenOn);
                    AppFixture.WaitFor(() => audio.SpeakerphoneOn == handsFree, 5, "the speakerphone");
                }
            }
            finally
            {
                Host.Proximity = 5f;
            }
        }

        [Fact]
        public void SettingsReachTheDispatcherPersistAndShowAgain()
        {
            var audio = (AudioManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.AudioService);
            OpenConfig();
            try
            {
                // Index 0 gives the setting value voip and the audio mode InCommunication.
                Set("outputModePicker", 0);
                Assert.Equal("voip", App.Settings.Get(CSettings.Name.output_mode, true));
                AppFixture.WaitFor(() => audio.Mode == Mode.InCommunication, 5, "VoIP output");

                // out of range: the dispatcher keeps the maximum and the entry shows it
                Set("voxLevelEntry", "40000");
                // 40000 becomes 30000 in the dispatcher, in the entry and in a newly built
                // CSettings.
                Assert.Equal(30000, App.cDispatcher.GetVoxThresh());
                AppFixture.WaitFor(() => On<Entry>("voxLevelEntry").Text == "30000");
                Assert.Equal("30000", new CSettings().Get(CSettings.Name.vox_level));

                Tap("ReturnButton");
                Tap("ConfigItem");
                // Leaving and reopening ConfigPage shows the saved values, and so does a
                // ConfigPage built anew.
                Assert.Equal(0, On<Picker>("outputModePicker").SelectedIndex);
                Assert.Equal("30000", fx.Ui(() => new ConfigPage().FindByName<Entry>("voxLevelEntry").Text));

                // provisioning that turns recording off hides its switch on the open page
                Provision("disp_rec=off");
                AppFixture.WaitFor(() => !On<Switch>("RecordingSw").IsVisible);
            }
            finally
            {
                // Puts back picker index 2 and VOX level 30, then the original provisioning.
                Configure(("outputModePicker", 2), ("voxLevelEntry", "30"));
                Provision();
            }
            OpenConfig();
            // After the restore, RecordingSw shows again; two ReturnButton taps leave the page and
            // then the menu.
            Assert.True(On<Switch>("RecordingSw").IsVisible);
            Tap("ReturnButton");
            Tap("ReturnButton");
        }

        [Fact]
        public void AboutShowsTheProvisionedNameAndUidAndOpensTheLicences()
        {
            fx.Ui(() => App.SetMainPage(app.startPage));
            Tap("ReturnButton");
            Tap("AboutItem");
            Assert.Same(app.aboutPage, fx.Ui(() => app.MainPage));
            Assert.Equal("radio1", On<Label>("dalbezaAppName").Text);
            Assert.Equal("101", On<Label>("dalbezaAppUid").Text);
            Assert.Equal("Version " + Xamarin.Essentials.AppInfo.VersionString, On<Label>("dalbezaAppVer").Text);

            // The licence entry is tapped by its label text, which Tap falls back to.
            Tap(Resx.IDS_OSS_TITLE_LABEL);
            Assert.Same(app.licensePage, fx.Ui(() => app.MainPage));
            // The back button returns from the licence page to the about page.
            fx.Ui(() => app.MainPage.SendBackButtonPressed());
            Assert.Same(app.aboutPage, fx.Ui(() => app.MainPage));
            Tap("ReturnButton");
            Tap("ReturnButton");
            Assert.Same(app.startPage, fx.Ui(() => app.MainPage));
        }

        [Fact]
        public void LogoutClearsTokenProvisioningAndHistory()
        {
            fx.Ui(() => App.SetMainPage(app.startPage));
            // A press and release leave an entry in the send history for logout to clear.
            Ptt(true);
            Ptt(false);
            AppFixture.WaitFor(() => App.cDispatcher.GetsendHistory().EntryList.Count > 0);

            // cancelled: nothing changes
            Tap("ReturnButton");
            Tap("LogoutItem");
            // Answering no to the logout alert keeps the menu showing.
            fx.WaitAlert().Answer(false);
            Assert.Same(app.menuPage, fx.Ui(() => app.MainPage));

            fx.Logout();
            Assert.True(App.cDispatcher.IsTokenFailed);
            Assert.False(App.cDispatcher.HasValidProvisioningFiles);   // with the token: what the next start checks
            Assert.Empty(App.cDispatcher.GetsendHistory().EntryList);
            // The stored CCfgClient data keeps a token field, set to an empty string.
            Assert.Contains("\"token\":\"\"", Xamarin.Essentials.SecureStorage.GetAsync("CCfgClient").Result);
            var history = Path.Combine(Host.DataFolder, "history");
            // No history JSON files remain under the host data folder's history directory, at any
            // depth.
            Assert.False(Directory.Exists(history) && Directory.GetFiles(history, "*.json", SearchOption.AllDirectories).Any());
            // Logs back in for the tests that follow.
            fx.LoginAs("radio1", "pass1");
        }

        [Fact]
        public void IncomingPhoneCallStopsSendingOnConfigPage()
        {
            Configure(("pttTogglSw", true));
            try
            {
                // In toggle mode a press and release leave sending on, so the ringing must turn it
                // off while ConfigPage shows.
                Ptt(true);
                Ptt(false);
                Assert.True(App.cDispatcher.IsPttPush());
                Tap("ReturnButton");
                Tap("ConfigItem");

                Host.PhoneCall(CallState.Ringing);
                AppFixture.WaitFor(() => !App.cDispatcher.IsPttPush(), 5, "PTT off");
            }
            finally
            {
                Host.PhoneCall(CallState.Idle);
                Configure(("pttTogglSw", false));
            }
        }

        [Fact]
        public void WhilePausedTheServiceRunsAndReceivesAndResumeKeepsMainPage()
        {
            fx.Other.Send("tap voiceLabel");
            fx.Ui(() => App.SetMainPage(app.startPage));
            // Waits until the receive label no longer names radio2, so a later match comes from
            // the call made while paused.
            AppFixture.WaitFor(() => !On<Label>("displayRecv").Text.Contains("radio2"));
            fx.Activity.PerformPause();
            try
            {
                // While paused, notification 1000 is posted and radio2's voice still reaches the
                // receive label.
                Assert.True(Host.Notifications.ContainsKey(1000));
                fx.Other.Send("press pttButton");
                AppFixture.WaitFor(() => On<Label>("displayRecv").Text.Contains("radio2"), 10, "radio2's voice");
                fx.Other.Send("release pttButton");
            }
            finally
            {
                // Resumes even when the test fails, so the shared app is not left paused.
                fx.Activity.PerformResume();
            }
            // After resume, startPage is still the main page and the notification is still posted.
            Assert.Same(app.startPage, fx.Ui(() => app.MainPage));
            Assert.True(Host.Notifications.ContainsKey(1000));
        }
    }
}
