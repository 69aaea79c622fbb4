/*
 * Hashes text with MD5 and checks text against a stored hash.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace WuLiTools
{
    public static class MD5Cryptor
    {
        /// <summary>
        /// The MD5 hash of the UTF-8 text as hex digits.
        /// </summary>
        public static string GenerateHashKey(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                // BitConverter gives dash-separated pairs; removing the dashes leaves 32 uppercase
                // hex digits.
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", string.Empty);
            }
        }

        public static bool VerifyHashKey(string text, string hash)
        {
            // Case is ignored, so a hash stored in lowercase hex still matches.
            return string.Equals(GenerateHashKey(text), hash, StringComparison.OrdinalIgnoreCase);
        }
    }
}
