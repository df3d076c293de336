/*
 * Holds the fixed 10-byte header that starts each packet: four tag bytes, the packet length
 * written by KBytes.SetByteUInt32B at offset 4, a version byte at 8 and the command at 9. It is
 * either copied from a received buffer or built for sending, then read back through the getters.
 */
using System;
using CyviLix;
namespace IpRadio.Dispatcher
{
    public class CPacketHeader
    {
        public enum Cmd
        {
            Data = 0,
            Voice = 1,
            AuthToken = 16,
            RemoteControl = 17
        }
        protected byte[] header = new byte[10];

        public byte[] GetBuffer()
        {
            // Returns the internal array itself, so changes made through it alter this header.
            return header;
        }

        /*
         *  bytes - Buffer to import
         *  return - true ok, else false
         */
        public bool Set(byte[] bytes, int offset)
        {
            bool bRet = false;
            // Copies only when at least 10 bytes remain from offset. With a 12-byte buffer and
            // offset 3 only 9 remain, so false is returned.
            if (bytes.Length - offset < header.Length)
            {
                DBG.MSG("CPacketHeader.Set - Invalid Length\n");
            }
            else
            {
                Buffer.BlockCopy(bytes, offset, header, 0, header.Length);
                bRet = true;
            }
            return bRet;
        }

        /*
         * PacketSize - PacketHeader to PayloadSize, not contain payoad encrypt padding length 
         */
        public bool Set(int PacketSize, Cmd cmd)
        {
            bool bRet = false;
            header[0] = 0x49;    // I
            header[1] = 0x43;    // C
            header[2] = 0x47;    // G
            header[3] = 0x57;    // W
            KBytes.SetByteUInt32B(header, 4, (UInt32)PacketSize);
            header[8] = 0x01;
            header[9] = (byte)cmd;

            bRet = true;

            return bRet;
        }
        public bool IsValid()
        {
            return (header[0] == 0x49 && header[1] == 0x43 && header[2] == 0x47 && header[3] == 0x57);
        }
        public int Size() { return header.Length; }
        public uint GetPacketLength() { return KBytes.GetByteUInt32B(header, 4); }
        public byte GetVersion() { return header[8]; }
        public Cmd GetCommand() { return (Cmd)header[9]; }
    }
}
