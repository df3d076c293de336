/*
 * Drives radio1's pages in this process and steers radio2 with text commands sent through
 * fx.Other, then checks radio1's screens, dispatcher histories, settings and server log. The
 * helpers look up a named view by x:Name or by a private field, then tap it, select a list item or
 * press and release a PTT-style button. Each helper runs its work through fx.Ui against the
 * current MainPage, so a test reads or changes Xamarin.Forms state only through that call. Most
 * tests first put radio1 on a known page with App.SetMainPage. Tests that change recording,
 * history caps or pages put them back in finally blocks so the next test in the shared "App"
 * collection starts from the same state.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xamarin.Forms;
using Xunit;

using IpRadio.CustomControl;
using IpRadio.Dispatcher;
using IpRadio.Views;

namespace IpRadio.Tests
{
    // MessagePage, IdlistPage and HistoryPage as a user runs them, against radio2 (AppFixture.Other) through the stand-in server
    [Collection("App")]
    public class PageJobsTests
    {
        readonly AppFixture fx;
        readonly App app;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test runs after a fresh LoginAs of
        /// radio1 on the shared fixture.
        /// </summary>
        public PageJobsTests(AppFixture fixture)
        {
            fx = fixture;
            fx.LoginAs("radio1", "pass1");
            app = fx.App;
        }

        // x:Name (XAML pages) or the field (pages built in code)
        static T Find<T>(Page page, string name) where T : class =>
            page.FindByName<T>(name) ?? (T)page.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(page);

        /// <summary>
        /// Looks the name up on whatever page is MainPage at the moment of the call, so it must
        /// follow the navigation that shows that page.
        /// </summary>
        T On<T>(string name) where T : class => fx.Ui(() => Find<T>(app.MainPage, name));

        // a finger on the view: the nearest view that takes taps
        void Tap(string name) => fx.Ui(() =>
        {
            // Starts at the named element and climbs through Parent until it reaches a View
            // carrying a TapGestureRecognizer, then fires only the first such recognizer, as a
            // finger on a label inside a tappable frame would.
            for (Element e = Find<Element>(app.MainPage, name); ; e = e.Parent)
            {
                if (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer tap) { tap.SendTapped(v); return; }
            }
        });

        void Select(string list, string name) => fx.Ui(() =>
        {
            var view = Find<ListView>(app.MainPage, list);
            // Matches on Name for both IDListItem and HistoryItem rows and takes the first match;
            // First throws when no row has that name. Setting SelectedItem is what runs the page's
            // own selection handler.
            view.SelectedItem = view.ItemsSource.Cast<object>().First(i => (i as IDListItem)?.Name == name || (i as HistoryItem)?.Name == name);
        });

        void Send(string message) => fx.Ui(() =>
        {
            var button = Find<PttButton>(app.MainPage, "msgButton");
            // A null message leaves the picker as it is, which lets a test send with nothing
            // chosen.
            if (message != null) Find<Picker>(app.MainPage, "MessagePicker").SelectedItem = message;
            // Press and release happen inside one UI call, so the button sees a complete short
            // press.
            button.SendPressed();
            button.SendReleased();
        });

        string Text(string label) => On<Label>(label).Text;

        // MainPage -> IdlistPage -> an entry of a tab; the page returns to where it came from
        void ChooseDestination(string tab, string list, string name)
        {
            // Remembers the calling page, because IdlistPage must hand back this same instance
            // after a selection.
            var from = fx.Ui(() => app.MainPage);
            Tap("IdlistButton");
            Assert.IsType<IdlistPage>(fx.Ui(() => app.MainPage));
            Tap(tab);
            Select(list, name);
            Assert.Same(from, fx.Ui(() => app.MainPage));
        }

        // a call or message within the talk-back time continues the last call: start each job on a quiet radio
        static void Quiet()
        {
            // Waits until the dispatcher is neither sending nor receiving, up to the 30 passed to
            // WaitFor.
            var session = App.cDispatcher.GetSessionManager();
            AppFixture.WaitFor(() => !session.IsSending() && !session.IsReceiving(), 30, "the last call to end");
        }

        void OtherChooses(string name)
        {
            // Opens radio2's IdlistPage and its individual tab before selecting there.
            fx.Other.Send("tap IdlistButton");
            fx.Other.Send("tap indiButton");
            // The reply to the select command must show radio2's displaySend holding the name,
            // which confirms that radio2's destination changed.
            Assert.Contains("displaySend \"" + name + "\"", fx.Other.Send("select IndiList " + name));
        }

        [Fact]
        public void MessageChosenOnMessagePageShowsOnTheOtherRadiosMessagePage()
        {
            Quiet();
            // voiceLabel then messageLink leaves radio2 on its MessagePage, where the incoming
            // message is checked.
            fx.Other.Send("tap voiceLabel");
            fx.Other.Send("tap messageLink");
            fx.Ui(() => App.SetMainPage(app.startPage));
            Tap("messageLink");
            Assert.Same(app.messagePage, fx.Ui(() => app.MainPage));
            // The picker holds exactly these two provisioned messages, in this order.
            Assert.Equal(new[] { "Hello", "On my way" }, On<Picker>("MessagePicker").ItemsSource.Cast<string>());
            ChooseDestination("allButton", "AllList", IpRadio.Properties.Resources.IDS_IDLIST_LABEL_ALL);

            // no message chosen: Send does nothing
            int sent = App.cDispatcher.GetsendMsgHistory().EntryList.Count;
            // With no message chosen the send history count must not change.
            Send(null);
            Assert.Equal(sent, App.cDispatcher.GetsendMsgHistory().EntryList.Count);

            Send("On my way");
            AppFixture.WaitFor(() => Text("displayMessage") == "On my way");
            // After a send the displayMessage label shows the text, and the picker resets to
            // SelectedIndex -1.
            Assert.Equal(-1, On<Picker>("MessagePicker").SelectedIndex);
            // radio2's screen line carries the text together with the destination and sender, and
            // radio2 must still be on its MessagePage.
            var screen = fx.Other.WaitScreen(s => s.Contains("displayMessage \"<MSG>On my way(All [radio1])\""));
            Assert.Contains("=== MessagePage", screen);
        }

        [Fact]
        public void MessageFromTheOtherRadioShowsOnceOnMessagePageAndOnMainPageWithVibration()
        {
            Quiet();
            fx.Other.Send("tap voiceLabel");
            fx.Other.Send("tap messageLink");
            OtherChooses("radio1");
            fx.Ui(() => App.SetMainPage(app.messagePage));
            // Baselines for the vibration counter and the received-message history; the checks
            // below compare against them and not against absolute counts.
            int vibrations = Xamarin.Essentials.Vibration.Count, received = App.cDispatcher.GetrecvMsgHistory().EntryList.Count;

            fx.Other.Send("select MessagePicker Hello");
            fx.Other.Send("press msgButton");
            fx.Other.Send("release msgButton");
            AppFixture.WaitFor(() => Text("displayMessage") == "<MSG>Hello(radio2)");
            AppFixture.WaitFor(() => Xamarin.Essentials.Vibration.Count == vibrations + 1);

            // The second message arrives while radio1 is back on its main page, so the same
            // displayMessage name is read there.
            Tap("voiceLabel");
            Assert.Same(app.startPage, fx.Ui(() => app.MainPage));
            fx.Other.Send("select MessagePicker On my way");
            fx.Other.Send("press msgButton");
            fx.Other.Send("release msgButton");
            AppFixture.WaitFor(() => Text("displayMessage") == "<MSG>On my way(radio2)");
            // A one-second wait lets any relayed copies arrive, so a second display of the same
            // message would show up in the counts below.
            Thread.Sleep(1000);   // the server relays each copy the radio sends; the copies are shown once
            // Exactly one vibration and one history entry per message: two in all.
            Assert.Equal(vibrations + 2, Xamarin.Essentials.Vibration.Count);
            Assert.Equal(received + 2, App.cDispatcher.GetrecvMsgHistory().EntryList.Count);
        }

        [Fact]
        public void IndividualChosenOnIdlistPageGetsTheNextVoice()
        {
            Quiet();
            fx.Other.Send("tap voiceLabel");
            fx.Ui(() => App.SetMainPage(app.startPage));
            ChooseDestination("indiButton", "IndiList", "radio2");
            // The chosen individual is shown by name, and its id is saved as the string "102".
            Assert.Equal("radio2", Text("displaySend"));
            Assert.Equal("102", App.Settings.Get(CSettings.Name.dst_id));

            var ptt = On<PttButton>("pttButton");
            // PTT stays pressed until radio2 shows it is receiving. The server log line confirms
            // an individual voice call from 101 to 102.
            fx.Ui(() => ptt.SendPressed());
            AppFixture.WaitFor(() => fx.ServerLog.Any(l => l.Contains("radio1/101 voice indi/102 to [radio2/102]")));
            var screen = fx.Other.WaitScreen(s => s.Contains("Receiving radio1"));
            fx.Ui(() => ptt.SendReleased());
            // While receiving, radio2's send display switches to the caller, radio1.
            Assert.Contains("displaySend \"radio1\"", screen);
        }

        [Fact]
        public void ReceivedCallIsListedFirstInTheReceiveTabAndItsRecordingPlays()
        {
            Quiet();
            fx.Ui(() => App.SetMainPage(app.startPage));
            // ReturnButton then ConfigItem reaches the page holding RecordingSw. Switching it on
            // makes the incoming call get recorded.
            Tap("ReturnButton");
            Tap("ConfigItem");
            fx.Ui(() => Find<Switch>(app.MainPage, "RecordingSw").IsToggled = true);
            fx.Ui(() => App.SetMainPage(app.startPage));
            try
            {
                fx.Other.Send("tap voiceLabel");
                OtherChooses("radio1");
                // Baseline of received calls. radio2 then holds PTT for at least one second after
                // the call is listed, and the test waits for the recorder to stop.
                int calls = App.cDispatcher.GetrecvHistory().EntryList.Count;
                fx.Other.Send("press pttButton");
                AppFixture.WaitFor(() => App.cDispatcher.GetrecvHistory().EntryList.Count > calls, 15, "the call");
                Thread.Sleep(1000);
                fx.Other.Send("release pttButton");
                AppFixture.WaitFor(() => !App.cDispatcher.GetVoiceRecorder().IsRecording(), 15);

                // HistoryPage is opened from the MessagePage so that ReturnButton can be checked
                // to come back to it.
                fx.Ui(() => App.SetMainPage(app.messagePage));
                Tap("HistoryButton");
                Assert.IsType<HistoryPage>(fx.Ui(() => app.MainPage));
                Tap("recvHistory");
                Assert.True(On<ListView>("HistoryRecv").IsVisible);
                // The first row is the newest call: the same entry object that is last in
                // EntryList, so the tab lists entries in reverse order.
                var newest = (HistoryItem)On<ListView>("HistoryRecv").ItemsSource.Cast<object>().First();
                Assert.Equal("radio2", newest.Name);
                Assert.Same(App.cDispatcher.GetrecvHistory().EntryList.Last(), newest.HistoryEntry);

                Tap("recordHistory");
                // Selecting a recording starts playback, and the page clears the selection
                // afterwards.
                Select("HistoryRecord", "radio2");
                Assert.True(App.cDispatcher.GetVoiceRecorder().IsPlaying());
                Assert.Null(On<ListView>("HistoryRecord").SelectedItem);

                Tap("ReturnButton");
                Assert.Same(app.messagePage, fx.Ui(() => app.MainPage));
            }
            finally
            {
                // Stops playback, turns recording off in the settings and in the dispatcher, and
                // returns to the start page, even when an assertion failed.
                App.cDispatcher.GetVoiceRecorder().PlayStop();
                App.Settings.Set(CSettings.Name.recording_sw, false);
                App.DispatcherCtrl.DispatcherRecordingChange();
                fx.Ui(() => App.SetMainPage(app.startPage));
            }
        }

        [Fact]
        public void IdListsHoldOneEntryPerProvisionedIdAndCallType()
        {
            // The All list has exactly one entry, with destination id 0.
            var all = Assert.Single(App.DispatcherCtrl.GetIDLists(CCallInfo.CallTypes.All));
            Assert.Equal((CCallInfo.CallTypes.All, (ushort)0), (all.callType, all.DstID));

            // the own uid (101) is left out
            var indi = Assert.Single(App.DispatcherCtrl.GetIDLists(CCallInfo.CallTypes.Individual));
            // The number is the id padded to five digits, 102 giving "00102", and the own uid 101
            // has no row.
            Assert.Equal(("radio2", "00102", (ushort)102, false), (indi.Name, indi.Number, indi.DstID, indi.isTalkgroup));

            // "talk group off" comes first when talk groups are provisioned
            var group = App.DispatcherCtrl.GetIDLists(CCallInfo.CallTypes.Group);
            // Two rows: the "talk group off" entry with id 0, then the provisioned group with its
            // id, padded number and icon.
            Assert.Equal(2, group.Count);
            Assert.Equal((IpRadio.Properties.Resources.IDS_IDLIST_LABEL_TALKGROUP_OFF, (ushort)0, false), (group[0].Name, group[0].DstID, group[0].isTalkgroup));
            Assert.Equal(("TeamA", "01000", (ushort)1000, true, "talkgroup.png"), (group[1].Name, group[1].Number, group[1].DstID, group[1].isTalkgroup, group[1].Iconimage));

            // No telephone destinations are provisioned, so the Tel list is empty.
            Assert.Empty(App.DispatcherCtrl.GetIDLists(CCallInfo.CallTypes.Tel));
        }

        [Fact]
        public void TalkGroupOffAndOnKeepTheDestination()
        {
            fx.Ui(() => App.SetMainPage(app.startPage));
            (CCallInfo.CallTypes, ushort) Dest() => (App.DispatcherCtrl.GetDestSendCallInfo().CallType, App.DispatcherCtrl.GetDestSendCallInfo().DstID);
            // Records the send destination, picks a talk group, and checks that the app returns to
            // startPage, that the talkgroup is stored in the dispatcher and in the settings as a
            // string, and that the destination is unchanged. It then reopens IdlistPage to read
            // the TalkGroupName label and leaves with ReturnButton.
            void ChooseTalkGroup(string name, ushort talkgroup, string shown)
            {
                Tap("IdlistButton");
                var dest = Dest();
                Tap("groupButton");
                Select("GroupList", name);
                Assert.Same(app.startPage, fx.Ui(() => app.MainPage));
                Assert.Equal(talkgroup, App.cDispatcher.GetTalkgroup());
                Assert.Equal(talkgroup.ToString(), App.Settings.Get(CSettings.Name.talkgroup));
                Assert.Equal(dest, Dest());
                Tap("IdlistButton");
                Assert.Equal(shown, Text("TalkGroupName"));
                Tap("ReturnButton");
            }
            // Choosing "off" stores talk group 0, and the label shows the "none" text.
            ChooseTalkGroup(IpRadio.Properties.Resources.IDS_IDLIST_LABEL_TALKGROUP_OFF, 0, IpRadio.Properties.Resources.IDS_IDLIST_LABEL_NONE);
            ChooseTalkGroup("TeamA", 1000, "TeamA");
        }

        [Fact]
        public void HistoryTabListsTheNewestFirstAndKeepsOnlyTheCap()
        {
            CHistory tel = App.cDispatcher.GetsendTelHistory();
            var start = new DateTime(2024, 1, 1, 9, 0, 0);
            // Entries are one minute apart, so their order is fixed. Entry i shows as "0300"
            // followed by i, for example 03002.
            void Add(int i) => tel.AddEntry(new CHistoryEntry { Datetime = start.AddMinutes(i), CallType = CCallInfo.CallTypes.Tel, TelNumber = "0300" + i });
            string[] Shown() => On<ListView>("HistorySendTel").ItemsSource.Cast<HistoryItem>().Select(h => h.Name).ToArray();
            // A cap of 3 makes the trimming visible after five adds.
            tel.SetMaxCount(3);
            try
            {
                fx.Ui(() => App.SetMainPage(app.startPage));
                Tap("HistoryButton");
                Add(1);
                Add(2);
                Tap("sendTelHistory");
                // Newest first: 03002 is above 03001.
                Assert.Equal(new[] { "03002", "03001" }, Shown());

                // added while the list is built: the oldest leave at the cap
                Add(3);
                // Five adds under a cap of 3 leave 03003 to 03005. Tapping the tab again rebuilds
                // the list from the current entries.
                Add(4);
                Add(5);
                Tap("sendTelHistory");
                Assert.Equal(new[] { "03005", "03004", "03003" }, Shown());
            }
            finally
            {
                // Restores a cap of 100, empties the telephone history and refreshes its list, so
                // later tests see no leftover entries.
                tel.SetMaxCount(100);
                tel.ClearEntry();
                App.DispatcherCtrl.SetHistory(HistoryTypes.SendTel);
                fx.Ui(() => App.SetMainPage(app.startPage));
            }
        }
    }
}
