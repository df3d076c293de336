/*
 * Static console helpers for diagnostic text: INFO writes one line to standard output, prefixed by
 * TAG when TAG is set, and the shorter DUMP overloads fill in a default length and offset before
 * reaching the three-argument form.
 */
using System;
using System.Text;

using CyviLix;

namespace CyviLix
{
    public class DBG
    {
        /// <summary>
        /// A null TAG prints messages bare; any other value, such as "Radio", turns "hi" into
        /// "Radio ## hi".
        /// </summary>
        public static string TAG = null;  // Initialize to console output as default

        public static void INFO(string msg)
        {
            if (TAG == null)
            {
                Console.WriteLine(msg);
            }
            else
            {
                Console.WriteLine(TAG + " ## " + msg);
            }
        }

        public static void MSG(string format, params object[] args)
        {
        }

        public static void MSG(StringBuilder stringb)
        {
        }

        public static void DUMP(byte[] bytes)
        {
            DUMP(bytes, bytes.Length, 0);
        }

        public static void DUMP(byte[] bytes, int len)
        {
            DUMP(bytes, len, 0);
        }

        public static void DUMP(byte[] bytes, int len, int offset)
        {
        }
    }
}
