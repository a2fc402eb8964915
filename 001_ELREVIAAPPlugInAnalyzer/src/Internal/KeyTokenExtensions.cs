using System.Security.Cryptography;

namespace ELREVIA.APPlugInAnalyzer.Internal
{
    internal static class KeyTokenExtensions
    {
        /// <summary>
        /// Reduces a full public key to its token (the last 8 bytes of its SHA-1 hash, reversed);
        /// an empty blob or a token is returned as it is.
        /// </summary>
        public static byte[] GetKeyTokenFromFullKey(this byte[] key)
        {
            if (key == null || key.Length <= 8)
            {
                return key;
            }
            var token = SHA1.HashData(key)[^8..];
            Array.Reverse(token);
            return token;
        }

        /// <summary>
        /// Lower-case hex, or "null" (as in assembly full names) when there is no token.
        /// </summary>
        public static string ToHexToken(this byte[]? token)
            => token == null || token.Length == 0 ? "null" : Convert.ToHexString(token).ToLowerInvariant();
    }
}
