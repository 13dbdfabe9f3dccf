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
            int maxLength = 2000;

            //default string builder 16 units returns String.Empty
            var sb = new StringBuilder();

            for (int stringLength = url.Length / maxLength, i = 0; i <= stringLength; i++)
            {
                if (i < stringLength)
                {
                    sb.Append(Uri.EscapeDataString(url.Substring(maxLength * i, maxLength)));
                }
                else
                {
                    sb.Append(Uri.EscapeDataString(url.Substring(maxLength * i)));
                }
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
            string newUrl;
            while ((newUrl = Uri.UnescapeDataString(url)) != url)
                url = newUrl;
            return newUrl;
        }
    }
}
