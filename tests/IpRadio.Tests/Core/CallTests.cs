/*
 * Tests how CCallInfo tells whether two calls are the same, new or changed, and how
 * CSessionManager ranks a received call against the current one. Calls are built through the Call
 * helper with only the fields each case needs. The last test feeds a configured manager a send and
 * then two receives, and checks both the accept or refuse result and the ordered events.
 */
using System.Collections.Generic;
using IpRadio.Dispatcher;
using Xunit;
using T = IpRadio.Dispatcher.CCallInfo.CallTypes;

namespace IpRadio.Tests.Core
{
    public class CallTests
    {
        static CCallInfo Call(T type, ushort src, ushort dst, bool prio = false, bool groupPrio = false, string tel = null)
            => new CCallInfo { CallType = type, SrcID = src, DstID = dst, Prio = prio, GroupPrio = groupPrio, TelNumber = tel };

        [Fact]
        public void SameNewAndChangedCall()
        {
            // An individual reply comes back with source and destination swapped.
            Assert.True(Call(T.Individual, 101, 102).IsSameCall(Call(T.Individual, 102, 101)));
            Assert.False(Call(T.Individual, 101, 102).IsSameCall(Call(T.Individual, 103, 101)));
            // The call type is part of a call's identity, so Group and All with the same IDs
            // differ.
            Assert.False(Call(T.Group, 101, 1000).IsSameCall(Call(T.All, 101, 1000)));
            // Tel calls match on TelNumber alone, even when both IDs differ.
            Assert.True(Call(T.Tel, 101, 0, tel: "0123").IsSameCall(Call(T.Tel, 5, 101, tel: "0123")));
            Assert.False(Call(T.Tel, 101, 0, tel: "0123").IsSameCall(Call(T.Tel, 101, 0, tel: "0999")));

            // Another member talking on the same group is the same call with a changed talker.
            var group = Call(T.Group, 101, 1000);
            Assert.False(group.IsNewCall(Call(T.Group, 102, 1000)));
            Assert.True(group.IsChangeCall(Call(T.Group, 102, 1000)));
            Assert.False(group.IsChangeCall(Call(T.Group, 101, 1000)));
            Assert.True(group.IsNewCall(Call(T.Group, 101, 2000)));
            // An empty CCallInfo treats any call as new, and reports an elapsed time of 0 since
            // nothing has started.
            Assert.True(new CCallInfo().IsNewCall(group));
            Assert.Equal(0, new CCallInfo().GetElapsedTime());
        }

        [Fact]
        public void SessionPriorityRules()
        {
            var sm = new CSessionManager();
            // default levels: tel 255 > all 254 > indi 253 > group 252; an equal level lets the receive win
            Assert.True(sm.IsRecvHighPriority(Call(T.Group, 1, 1000), Call(T.Individual, 2, 1)));
            Assert.False(sm.IsRecvHighPriority(Call(T.Individual, 1, 2), Call(T.Group, 3, 1000)));
            // Two groups tie at 252, and the tie goes to the receive.
            Assert.True(sm.IsRecvHighPriority(Call(T.Group, 1, 1000), Call(T.Group, 2, 2000)));
            Assert.True(sm.IsRecvLowPriority(Call(T.Tel, 1, 0, tel: "1"), Call(T.All, 2, 0)));
            // the priority caller flag, then the priority group, come before the call type
            Assert.True(sm.IsRecvHighPriority(Call(T.Tel, 1, 0, tel: "1"), Call(T.Group, 2, 1000, prio: true)));
            // A current priority group outranks a plain received group, even though both are at
            // 252.
            Assert.False(sm.IsRecvHighPriority(Call(T.Group, 1, 1000, groupPrio: true), Call(T.Group, 2, 2000)));
            // the same call is never a priority conflict
            Assert.False(sm.IsRecvHighPriority(Call(T.Individual, 1, 2), Call(T.Individual, 2, 1)));
        }

        [Fact]
        public void WhileSendingALowerCallIsRefusedAndTheReplyJoinsTheCall()
        {
            var cfg = new CProvConfig();
            // uid=101 matches the sender of the individual call sent below.
            Assert.True(cfg.Parse($"model_type={Xamarin.Essentials.AppInfo.Name}\nuid=101"));
            var sm = new CSessionManager();
            sm.Setup(cfg);
            var events = new List<CSessionManager.EventType>();
            sm.OnEvent += (s, e) => events.Add(e.eventType);

            sm.SetSendCallInfo(Call(T.Individual, 101, 102));
            Assert.True(sm.IsSending());
            // The group at 252 ranks below the individual at 253 being sent, so it is refused and
            // raises no event.
            Assert.False(sm.SetRecvCallInfo(Call(T.Group, 103, 1000)));
            // The reply with swapped IDs counts as the same call, so it is accepted as a change of
            // talker, not a new receive.
            Assert.True(sm.SetRecvCallInfo(Call(T.Individual, 102, 101)));
            Assert.Equal(new[] { CSessionManager.EventType.NewSend, CSessionManager.EventType.ChangeSrcRecv }, events);
        }
    }
}
