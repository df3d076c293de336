/*
 * Splits CSV text into rows of fields in one character-by-character pass, tracking whether it is
 * inside quotes. It returns false for null text or an unterminated quote. Rows finished before
 * that point stay in rows.
 */
using System.Collections.Generic;
using System.Text;

namespace CyviLix
{
    public static class KCsv
    {
        /// <summary>CSV テキストを行ごとの項目配列に分解する (空行は除く、"..." 内の , と "" に対応)</summary>
        public static bool Parse(string text, out List<string[]> rows)
        {
            rows = new List<string[]>();
            if (text == null)
            {
                return false;
            }

            List<string> cols = new List<string>();
            StringBuilder col = new StringBuilder();
            bool quoted = false;
            // The loop runs one step past the end and treats that step as a newline, so the last
            // row is flushed even without a trailing line break.
            for (int i = 0; i <= text.Length; i++)
            {
                char c = i < text.Length ? text[i] : '\n';
                if (quoted)
                {
                    // Inside quotes, a doubled quote becomes one literal quote, and commas, CR and
                    // LF are kept as text; e.g. "b,""c""" yields b,"c".
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { col.Append('"'); i++; }
                    else if (c == '"') { quoted = false; }
                    else if (i == text.Length) { return false; }
                    else { col.Append(c); }
                }
                else if (c == '"') { quoted = true; }
                else if (c == ',') { cols.Add(col.ToString()); col.Clear(); }
                else if (c == '\n')
                {
                    cols.Add(col.ToString());
                    col.Clear();
                    // A line holding a single empty field is dropped, so blank lines and CRLF-only
                    // lines vanish; "," still gives a row of two empty fields.
                    if (cols.Count > 1 || cols[0].Length > 0)
                    {
                        rows.Add(cols.ToArray());
                    }
                    cols.Clear();
                }
                else if (c != '\r') { col.Append(c); }
            }
            return true;
        }
    }
}
