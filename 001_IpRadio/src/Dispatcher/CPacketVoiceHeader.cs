/*
 * Holds the 8-byte voice header that follows the packet header: a little-endian 32-bit ssrc in
 * bytes 0–3, the payload type in byte 4, zero in byte 5, and the payload length as a little-endian
 * 16-bit value in bytes 6–7.
 */
using System;
using System.Linq;
using System.Text;
using CyviLix;

namespace IpRadio.Dispatcher
{
	public class CPacketVoiceHeader
	{
		public enum PayloadType
		{
			g711	= 0x00,
			adpcm	= 0x01,
		}

		const int SIZE = 8;
		byte[] header = new byte[SIZE];


		public int Size()
		{
			return SIZE;
		}

		public byte[] GetBuffer()
		{
			return header;
		}

		public bool Set(byte[] src, int offset)
		{
			bool ret = false;

			// check
			if(src==null)
			{
				DBG.MSG("CPacketVoiceHeader.Set(byte[], int) - src is null.\n");
				goto FINALLY;
			}
			if (offset+SIZE > src.Length)
			{
				DBG.MSG("CPacketVoiceHeader.Set(byte[], int) - src.Length is not enough(src.Length={0}, offset={1}).\n", src.Length, offset);
				goto FINALLY;
			}

			Buffer.BlockCopy(src, offset, header, 0, SIZE);
			ret = true;
		FINALLY:
			return ret;
		}

		public bool Set(int ssrc, PayloadType type, int payloadSize)
		{
			header[0] = (byte)ssrc;
			header[1] = (byte)(ssrc>>8);
			header[2] = (byte)(ssrc>>16);
			header[3] = (byte)(ssrc>>24);
			header[4] = (byte)type;
			header[5] = 0;
			// Only 16 bits are stored, so a payloadSize of 70000 is written as 4464.
			Buffer.BlockCopy(BitConverter.GetBytes((ushort)payloadSize), 0, header, 6, 2);
			return true;
		}


		public int GetPayloadSize()
		{
			byte[] buf = new byte[2];
			Buffer.BlockCopy(header, 6, buf, 0, 2);
			if(!BitConverter.IsLittleEndian)
			{
				Array.Reverse(buf);
			}
			// Masking turns the signed read into 0–65535: bytes E8 FD read as -536 in Int16 and
			// come out as 65000.
			return (  BitConverter.ToInt16(buf, 0) & 0xffff);
		}

	}
}
