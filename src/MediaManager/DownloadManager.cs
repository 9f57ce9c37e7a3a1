using System.Security.Cryptography;
using System.Text;

namespace MediaManager
{
    public static class DownloadManager
    {
        /// <summary>
        /// The MD5 of the text's UTF-8 bytes as lower-case hex, for example
        /// "5d41402abc4b2a76b9719d911017c592" for "hello".
        /// </summary>
        public static string Hash2MD5(string strText)
        {
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(strText));
            StringBuilder sbHash = new StringBuilder();
            foreach (byte b in hash)
            {
                sbHash.Append(b.ToString("x2"));
            }
            return sbHash.ToString();
        }
    }
}
