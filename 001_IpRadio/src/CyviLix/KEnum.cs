/*
 * Converts a name to an enum member, ignoring case; null, empty, unknown names and numeric strings
 * that match no defined member return defaultValue.
 */
using System;

namespace CyviLix
{
    public static class KEnum
    {
        /// <summary>名前から列挙値へ変換 (大文字小文字は区別しない)。変換できなければ defaultValue</summary>
        public static T ParseEx<T>(string value, T defaultValue) where T : struct
        {
            if (!string.IsNullOrEmpty(value) && Enum.TryParse(value, true, out T result) && Enum.IsDefined(typeof(T), result))
            {
                return result;
            }
            return defaultValue;
        }
    }
}
