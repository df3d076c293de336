/*
 * Builds wire packets with CPacket (call info first, then voice or text, then the matching header)
 * and checks that CPacket.BufferQueueToPacketQueue cuts a queue of raw reads back into whole
 * packets. The cases are two packets arriving in one read, one packet split over two reads, and a
 * header with a negative size placed before a good packet. Each framed packet must still pass
 * Parse and give back the same payload and call fields.
 */
using System.Collections.Generic;
using System.Linq;
using IpRadio.Dispatcher;
using Xunit;

namespace IpRadio.Tests.Core
{
    public class PacketTests
    {
        /// <summary>
        /// A group call from 101 to talk group 1000; SetHeader comes last, after the call info and
        /// the payload are in place.
        /// </summary>
        static byte[] Voice(byte[] payload)
        {
            var p = new CPacket();
            p.SetCallInfo(new CCallInfo { CallType = CCallInfo.CallTypes.Group, SrcID = 101, DstID = 1000, TalkGroup = 1000, SeqNo = 7 });
            p.SetVoice(payload, 0, payload.Length);
            p.SetHeader();
            return p.GetPacket();
        }

        static byte[] Message(string text)
        {
            var p = new CPacket();
            // An individual call from 101 to 102 with TacReq set, so the round trip of a flag can
            // be checked too.
            p.SetCallInfo(new CCallInfo { CallType = CCallInfo.CallTypes.Individual, SrcID = 101, DstID = 102, TacReq = true });
            p.SetMessage(text);
            p.SetMessageHeader();
            return p.GetPacket();
        }

        [Fact]
        public void FramerSplitsTwoPacketsInOneReadAndTheyParseBack()
        {
            // 320 bytes counting 0 to 255 and wrapping back to 0, so any shifted or cut payload
            // fails the comparison.
            byte[] payload = Enumerable.Range(0, 320).Select(i => (byte)i).ToArray();
            var bytes = new Queue<byte[]>();
            bytes.Enqueue(Voice(payload).Concat(Message("Hello")).ToArray());
            var packets = new Queue<CPacket>();
            CPacket.BufferQueueToPacketQueue(bytes, packets);

            Assert.Equal(2, packets.Count);
            CPacket voice = packets.Dequeue();
            Assert.True(voice.Parse());
            Assert.Equal(payload, voice.GetVoice());
            Assert.Equal(CCallInfo.CallTypes.Group, voice.GetCallInfo().CallType);
            Assert.Equal(1000, voice.GetCallInfo().DstID);
            Assert.Equal(101, voice.GetCallInfo().SrcID);

            CPacket msg = packets.Dequeue();
            Assert.True(msg.Parse());
            Assert.Equal("Hello", msg.GetMessage());
            Assert.Equal(CCallInfo.CallTypes.Individual, msg.GetCallInfo().CallType);
            Assert.True(msg.GetCallInfo().TacReq);
            // The framer took every byte of the single read out of the input queue.
            Assert.Empty(bytes);
        }

        [Fact]
        public void FramerJoinsAPacketThatArrivesInTwoReads()
        {
            byte[] packet = Message("Hi");
            var bytes = new Queue<byte[]>();
            var packets = new Queue<CPacket>();
            // The first five bytes alone give no packet, so the framer must keep them until the
            // rest comes in the next call.
            bytes.Enqueue(packet.Take(5).ToArray());
            CPacket.BufferQueueToPacketQueue(bytes, packets);
            Assert.Empty(packets);

            bytes.Enqueue(packet.Skip(5).ToArray());
            CPacket.BufferQueueToPacketQueue(bytes, packets);
            Assert.Single(packets);
            CPacket p = packets.Dequeue();
            Assert.True(p.Parse());
            Assert.Equal("Hi", p.GetMessage());
        }

        [Fact]
        public void FramerDropsAHeaderWithANegativeSizeAndGoesOn()
        {
            // Only the first eight bytes of a message, with bytes 4 to 7 overwritten by -4 in the
            // host's byte order where the test puts the size; the framer must drop this and still
            // frame the good message queued after it.
            byte[] broken = Message("Oops").Take(8).ToArray();
            System.BitConverter.GetBytes(-4).CopyTo(broken, 4);
            var bytes = new Queue<byte[]>(new[] { broken, Message("Hi") });
            var packets = new Queue<CPacket>();
            CPacket.BufferQueueToPacketQueue(bytes, packets);
            Assert.Single(packets);
            CPacket p = packets.Dequeue();
            Assert.True(p.Parse());
            Assert.Equal("Hi", p.GetMessage());
        }
    }
}
