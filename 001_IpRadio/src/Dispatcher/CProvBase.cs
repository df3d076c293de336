/*
 * Reads a protected text file. The key's ASCII bytes are hashed with MD5, and every byte except
 * the last four is XORed in place with that 16-byte hash repeated. A CRC-32 of the result must
 * match the last four bytes of the file. The text is then decoded as UTF-16 from byte 2 up to the
 * checksum.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using CyviLix;

namespace IpRadio.Dispatcher
{
	public class CProvBase
	{
		///////////////////////////////////////////////////////////////////////////
		// Local method
		///////////////////////////////////////////////////////////////////////////
		protected bool LoadBinary(string path, string key, out string data)
		{
			bool ret = false;
			KFile kFile = new KFile();
			int fileSize;
			byte[] bytes;
			MD5 md5 = MD5.Create();
			byte[] keys = Encoding.ASCII.GetBytes(key);
			uint srcCrc, calcCrc;

			data = null;
			try
			{
				if (!kFile.OpenFile(path))
				{
					DBG.MSG("CProvBase.LoadBinary - OpenFile failed({0}).\n", path);
					goto FINALLY;
				}

				fileSize = (int)kFile.GetLength();
				// An empty file counts as success and returns an empty string.
				if (fileSize == 0)
				{
					DBG.MSG("CProvBase.LoadBinary - Empty file({0})\n", path);
					data = "";
					ret = true;
					goto FINALLY;
				}

				bytes = new byte[fileSize];
				if (kFile.Read(bytes, 0, fileSize) != fileSize)
				{
					DBG.MSG("CProvBase.LoadBinary - Read failed({0}).\n", path);
					goto FINALLY;
				}

				md5.ComputeHash(keys);

				srcCrc = BitConverter.ToUInt32(bytes, bytes.Length-4);
				// Crypt changes bytes in place, so the UTF-16 decode below reads the XORed bytes,
				// not the raw file contents.
				calcCrc = Crypt(bytes, bytes.Length-4, md5.Hash);

				DBG.MSG("CProvConfig.LoadBinary - srcCrc={0:x8}, CalcCrc={1:x8}\n", srcCrc, calcCrc);
				if (srcCrc != calcCrc)
				{
					DBG.MSG("CProvBase.LoadBinary - srcCrc({0:x8}) != CalcCrc({1:x8})\n", srcCrc, calcCrc);
					goto FINALLY;
				}
				data = KBytes.GetByteStringUTF16(bytes, 2, bytes.Length-2-4);
				if (string.IsNullOrEmpty(data))
				{
					DBG.MSG("CProvBase.LoadBinary - GetByteStringUTF16 failed.\n");
					goto FINALLY;
				}

				ret = true;
			}
			catch (Exception ex)
			{
				DBG.MSG("CProvBase.LoadBinary - Exception {0}\n", ex.Message);
			}

			FINALLY:;
			// Reached on every path, including after an exception, so the file is always closed.
			kFile.CloseFile();

			return ret;
		}

		/// <summary>
		/// Example with a 16-byte hash and size 20: bytes 0–15 are XORed with hash[0..15], and
		/// bytes 16–19 with hash[0..3]. Applying it twice restores the input, so the same routine
		/// both encodes and decodes.
		/// </summary>
		protected uint Crypt(byte[ ] bytes, int size, byte[ ] hash)
		{
			int workIdx = 0;
			while (size > workIdx)
			{
				int keyLen;
				if (size - workIdx < hash.Length)
				{
					keyLen = size - workIdx;
				}
				else
				{
					keyLen = hash.Length;
				}
				for (int i = 0; i < keyLen; i++)
				{
					bytes[workIdx] = (byte)(bytes[workIdx] ^ hash[i]);
					workIdx++;
				}
			}
			return CCrc32.Crc32(bytes, 0, size);
		}


	}
}
