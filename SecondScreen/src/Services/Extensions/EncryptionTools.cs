using System;
using System.Security.Cryptography;
using System.Text;

namespace SecondScreen.Services.Extensions
{
    public static class EncryptionTools
    {
        /// <summary>
        /// The MD5 hash of the text's UTF-8 bytes, as lower-case hex.
        /// </summary>
        public static string GetMd5Hash(string input)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        }
    }
}
