/*
 * Reads and writes fixed-width integers at a byte offset: one big-endian 32-bit read, plus
 * little-endian 32-bit reads and 32/16-bit writes. It also decodes UTF-8 or UTF-16 slices and
 * compares two byte ranges. None of the methods check bounds beyond normal array indexing, so an
 * offset too close to the end throws IndexOutOfRangeException.
 */
using System;
using System.Text;

namespace CyviLix
{
    /// <summary>バイト列操作 (B: ビッグエンディアン, L: リトルエンディアン)</summary>
    public static class KBytes
    {
        public static uint GetByteUInt32B(byte[] bytes, int offset)
        {
            // First byte is most significant: {0x12,0x34,0x56,0x78} gives 0x12345678.
            return (uint)(bytes[offset] << 24 | bytes[offset + 1] << 16 | bytes[offset + 2] << 8 | bytes[offset + 3]);
        }

        public static int GetByteInt32L(byte[] bytes, int offset)
        {
            // First byte is least significant: the same bytes {0x12,0x34,0x56,0x78} give
            // 0x78563412.
            return bytes[offset] | bytes[offset + 1] << 8 | bytes[offset + 2] << 16 | bytes[offset + 3] << 24;
        }

        public static void SetByteInt32L(byte[] bytes, int offset, int value)
        {
            // Each cast keeps only the low 8 bits of the shifted value, so -1 is written as four
            // 0xFF bytes.
            bytes[offset] = (byte)value;
            bytes[offset + 1] = (byte)(value >> 8);
            bytes[offset + 2] = (byte)(value >> 16);
            bytes[offset + 3] = (byte)(value >> 24);
        }

        public static void SetByteInt16L(byte[] bytes, int offset, short value)
        {
            bytes[offset] = (byte)value;
            bytes[offset + 1] = (byte)(value >> 8);
        }

        public static string GetByteStringUTF8(byte[] bytes, int offset, int length)
        {
            return Encoding.UTF8.GetString(bytes, offset, length);
        }

        public static string GetByteStringUTF16(byte[] bytes, int offset, int length)
        {
            // Encoding.Unicode is UTF-16 little-endian, and length counts bytes, not characters.
            return Encoding.Unicode.GetString(bytes, offset, length);
        }

        public static bool IsByteEqual(byte[] a, int aOffset, int aLength, byte[] b, int bOffset, int bLength)
        {
            // Unequal lengths return false before any span is built.
            return aLength == bLength && a.AsSpan(aOffset, aLength).SequenceEqual(b.AsSpan(bOffset, bLength));
        }
    }
}
