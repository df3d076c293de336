/*
 * Tests that CHistory and CVoiceRecorder persist to a folder and that a fresh instance on the same
 * folder reads back the same state. History is capped by SetMaxCount before Initialize. The
 * recorder test records two PCM frames, replays them byte for byte from a new instance, then
 * clears both the history and the WAV files.
 */
using System.Linq;
using CyviLix;
using IpRadio.Dispatcher;
using Xunit;

namespace IpRadio.Tests.Core
{
    public class HistoryTests : Tmp
    {
        static CCallInfo Msg(ushort src, string text)
        {
            var c = new CCallInfo { CallType = CCallInfo.CallTypes.Individual, SrcID = src, DstID = 101 };
            c.SetMessage(text);
            return c;
        }

        [Fact]
        public void HistoryKeepsItsNewestEntriesAcrossAReload()
        {
            string dir = Tmp.Dir();
            var history = new CHistory(dir);
            // The cap must be set before Initialize on both instances.
            history.SetMaxCount(2);
            history.Initialize();
            history.AddEntry(Msg(102, "one"));
            history.AddEntry(Msg(103, "two"));
            // The third entry pushes the count past 2, so "one", the oldest, is dropped. The
            // reload lists the rest oldest first.
            history.AddEntry(Msg(104, "three"));

            var reloaded = new CHistory(dir);
            reloaded.SetMaxCount(2);
            reloaded.Initialize();
            Assert.Equal(new[] { "two", "three" }, reloaded.EntryList.Select(e => e.Message));
            Assert.Equal(CCallInfo.CallTypes.Individual, reloaded.EntryList[1].CallType);
            Assert.Equal(104, reloaded.EntryList[1].SrcID);
        }

        [Fact]
        public void RecordedCallReadsBackAndRecordClearRemovesIt()
        {
            string dir = Tmp.Dir();
            var recorder = new CVoiceRecorder(dir);
            recorder.Initialize();
            // 1280 bytes make two 640-byte frames. The i*7 pattern, truncated to a byte, exposes
            // any swapped or shifted frame.
            byte[] pcm = Enumerable.Range(0, 1280).Select(i => (byte)(i * 7)).ToArray();

            recorder.RecordStart(new CCallInfo { CallType = CCallInfo.CallTypes.Group, SrcID = 102, DstID = 1000 });
            for (int i = 0; i < 2; i++)
            {
                var voice = new CVoice();
                // Each frame is taken at offset i*640 of the same buffer.
                voice.Set(pcm, i * 640, 640, CVoice.Type.Pcm);
                recorder.Record(voice);
            }
            recorder.RecordStop();
            Assert.False(recorder.IsRecording());

            var reloaded = new CVoiceRecorder(dir);
            reloaded.Initialize();
            CHistoryEntry entry = Assert.Single(reloaded.GetHistory().EntryList);
            Assert.Equal(102, entry.SrcID);
            Assert.True(reloaded.PlayStart(entry));
            byte[] first = new byte[640], second = new byte[640];
            Assert.True(reloaded.Play(first, 640));
            Assert.True(reloaded.Play(second, 640));
            Assert.Equal(pcm, first.Concat(second));
            // A third read finds no data left and returns false.
            Assert.False(reloaded.Play(new byte[640], 640));
            reloaded.PlayStop();

            reloaded.RecordClear();
            Assert.Empty(reloaded.GetHistory().EntryList);
            // RecordClear removes the WAV files as well as the entries.
            Assert.Empty(KFile.GetFileNames(dir + "*.wav"));
        }
    }
}
