/*
 * Holds the 5-byte voice header: a 16-bit sequence number at bytes 0-1, the payload type at byte 2
 * and a 16-bit payload size at bytes 3-4, written and read with the KBytes helpers. It is either
 * filled from a received buffer or built for sending.
 */
using System;
using CyviLix;

namespace IpRadio.Dispatcher
{
    public class CPacketVoiceHeader
    {
        public enum PayloadType
        {
            g711 = 0
        }
        private byte[] header = new byte[5];

        public byte[] GetBuffer()
        {
            return header;
        }
        public int Size() { return header.Length; }

        /*
         *  bytes - Buffer to import
         *  return - true ok, else false
         */
        public bool Set(byte[] bytes, int offset)
        {
            bool bRet = false;
            // Fails without copying unless at least 5 bytes remain from offset.
            if (bytes.Length - offset < header.Length)
            {
                DBG.MSG("CPacketVoiceHeader.Set - Invalid Length\n");
            }
            else
            {
                Buffer.BlockCopy(bytes, offset, header, 0, header.Length);
                bRet = true;
            }
            return bRet;
        }

        /*
         * Sets sequence number, payload type and payload size
         */
        public bool Set(int seqNum, PayloadType payloadType, int payloadSize)
        {
            bool bRet = false;
            // The sequence number and size are cast to UInt16, so values wrap past 65535; a
            // sequence number of 65536 is stored as 0.
            KBytes.SetByteUInt16B(header, 0, (UInt16)seqNum);
            header[2] = (byte)payloadType;
            KBytes.SetByteUInt16B(header, 3, (UInt16)payloadSize);
            bRet = true;

            return bRet;
        }

        public UInt16 GetSeqNum() { return KBytes.GetByteUInt16B(header, 0); }
        public int GetPayloadSize() { return KBytes.GetByteUInt16B(header, 3); }
        public PayloadType GetPayloadType() { return (PayloadType)header[2]; }
    }
}
