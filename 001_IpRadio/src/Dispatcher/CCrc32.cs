/*
 * A table-driven, reflected CRC-32; the table is built once on first use. The standard check input
 * "123456789" gives 0xCBF43926.
 */
namespace IpRadio.Dispatcher
{
	/// <summary>
	/// CRC-32 (IEEE 802.3, 多項式 0xEDB88320 反転, 初期値/最終XOR 0xFFFFFFFF)
	/// </summary>
	public static class CCrc32
	{
		private static readonly uint[] table = MakeTable();

		private static uint[] MakeTable()
		{
			uint[] t = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
				{
					c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				}
				t[n] = c;
			}
			return t;
		}

		public static uint Crc32(byte[] data, int offset, int length)
		{
			uint crc = 0xFFFFFFFF;
			// Covers data[offset] through data[offset+length-1]; length 0 returns 0.
			for (int i = offset; i < offset + length; i++)
			{
				crc = table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
			}
			return crc ^ 0xFFFFFFFF;
		}
	}
}
