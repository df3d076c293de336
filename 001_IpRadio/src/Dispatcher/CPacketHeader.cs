/*
 * Holds the 12-byte packet header: the ASCII magic "ICGW" in bytes 0–3, a 32-bit size counting the
 * bytes after the first eight in 4–7, the command in byte 8, and zeros in 9–11. Set(byte[], int)
 * copies a received header, Set(int, Cmd) builds one for sending, and the getters read from the
 * same array.
 */
using System;
using System.Linq;
using System.Text;
using CyviLix;

namespace IpRadio.Dispatcher
{
	public class CPacketHeader
	{
		byte[ ] row = new byte[12];

		public enum Cmd
		{
			None			= 0x00,
			Data			= 0x80,
			Voice			= 0x81,
			AuthToken       = 0x82,
			RemoteControl	= 0x83,
		}

		public const UInt32 MAGIC = 0x49434757;		// ICGW


		public bool Set(byte[] src, int offset)
		{
			bool ret = false;
			DBG.MSG("CPacketHeader.Set (byte[], int) - Begin.\n");

			if (src==null)
			{
				DBG.MSG("CPacketHeader.Set (byte[], int) - src is null.\n");
				goto FINALLY;
			}

			// Needs all 12 bytes from offset; shorter input returns false and row stays unchanged.
			if (offset+12>src.Length)
			{
				DBG.MSG("CPacketHeader.Set (byte[], int) - src.Length is not enough(src.Length:{0}, offset:{1}).\n", src.Length, offset);
				goto FINALLY;
			}

			if(src[offset + 0] != 'I')
			{
				DBG.MSG("CPacketInfo.Set (byte[], int) - Magic error(0x{0:x2}).\n", src[offset + 0]);
				goto FINALLY;
			}
			if (src[offset + 1] != 'C')
			{
				DBG.MSG("CPacketInfo.Set (byte[], int) - Magic error(0x{0:x2}).\n", src[offset + 1]);
				goto FINALLY;
			}
			if (src[offset + 2] != 'G')
			{
				DBG.MSG("CPacketInfo.Set (byte[], int) - Magic error(0x{0:x2}).\n", src[offset + 2]);
				goto FINALLY;
			}
			if (src[offset + 3] != 'W')
			{
				DBG.MSG("CPacketInfo.Set (byte[], int) - Magic error(0x{0:x2}).\n", src[offset + 3]);
				goto FINALLY;
			}

			Buffer.BlockCopy(src, offset, row, 0, 12);
			ret = true;

			FINALLY:;
			DBG.MSG("CPacketHeader.Set (byte[], int) - End.\n");
			return ret;
		}
		public void Set(int size, Cmd cmd)
		{
			row[0] = (byte)'I';
			row[1] = (byte)'C';
			row[2] = (byte)'G';
			row[3] = (byte)'W';

			// BitConverter.GetBytes writes in the machine's byte order, while GetPacketSize
			// reverses on big-endian machines to read the field as little-endian.
			Buffer.BlockCopy(BitConverter.GetBytes(size), 0, row, 4, 4);

			row[8] = (byte)cmd;
			row[9] = 0;
			row[10]= 0;
			row[11]= 0;
		}


		/// <summary>
		/// Returns the internal array, not a copy, so a later Set changes bytes already handed out.
		/// </summary>
		public byte[] GetBuffer()
		{
			return row;
		}

		public int Size()
		{
			return 12;
		}


		public bool GetPacketSize(out int size)
		{
			byte[ ] work = new byte[4];
			size = 0;
			Buffer.BlockCopy(row, 4, work, 0, 4);

			if (!BitConverter.IsLittleEndian)
			{
				Array.Reverse(work);
			}
			size = BitConverter.ToInt32(work, 0);

			return true;
		}


		/// <summary>
		/// Byte 8 is cast directly; values outside Cmd fall to the default branch of CPacket.Parse.
		/// </summary>
		public Cmd GetCommand()
		{
			return (Cmd)row[8];
		}
	}
}
