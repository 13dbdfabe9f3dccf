using System;
using System.Linq;
using System.Text;

namespace KioskCardService
{
    class UrlEncoder
    {
        /// <summary>
        /// Encode a web request for post or get
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string EncodeUrlString(string url)
        {
            // Escaping in chunks keeps each EscapeDataString call under its input length limit on
            // .NET Framework. For example, 4500 chars are escaped as 2000, 2000 and 500.
            int maxLength = 2000;

            //default string builder 16 units returns String.Empty
            var sb = new StringBuilder();

            // An empty input skips the loop and returns an empty string.
            for (int start = 0, length; start < url.Length; start += length)
            {
                length = Math.Min(maxLength, url.Length - start);
                // A surrogate pair is kept whole in one chunk.
                if (start + length < url.Length && char.IsHighSurrogate(url[start + length - 1]))
                {
                    // Escaping half a pair throws. For example, a 2000-char chunk ending on a high
                    // surrogate becomes 1999, and the pair starts the next chunk.
                    length--;
                }
                sb.Append(Uri.EscapeDataString(url.Substring(start, length)));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Decode web request for get or post
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string DecodeUrlString(string url)
        {
            return Uri.UnescapeDataString(url);
        }
    }
}
