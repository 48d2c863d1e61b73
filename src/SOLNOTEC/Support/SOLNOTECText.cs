using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECDump
    {
        /// <summary>
        ///  Prefix, then each char as two hex digits separated by spaces
        /// </summary>
        public static string Hex(string prefix, string text)
        {
            return prefix + string.Join(" ", text.Select(c => ((int)c).ToString("X2")));
        }
    }

    public static class SOLNOTECCopy
    {
        #region == One byte per char ==

        public static byte[] StringToBytes(string text)
        {
            return Encoding.Latin1.GetBytes(text);
        }

        public static string BytesToString(byte[] bytes)
        {
            return Encoding.Latin1.GetString(bytes);
        }

        #endregion

        private static readonly Regex escapes = new Regex(@"\\(?:x([0-9A-Fa-f]{2})|([rn\\]))");

        /// <summary>
        ///  Turn \xHH, \r, \n and \\ in a configured string into those characters
        /// </summary>
        public static string ToBinaryString(string text)
        {
            return escapes.Replace(text, m => m.Groups[1].Success
                ? ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString()
                : m.Groups[2].Value == "r" ? "\r" : m.Groups[2].Value == "n" ? "\n" : "\\");
        }
    }

    public static class TextBuffer
    {
        /// <summary>
        ///  Keep text from start on in buffer
        /// </summary>
        public static void keepRemainder(StringBuilder buffer, string text, int start)
        {
            buffer.Clear();
            if (start < text.Length)
                buffer.Append(text, start, text.Length - start);
        }
    }
}
