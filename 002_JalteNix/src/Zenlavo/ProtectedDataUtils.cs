/*
 * Encrypts and decrypts bytes with Windows DPAPI in the current user's scope, using fresh random
 * 16-byte entropy on each Protect call. Protect returns the entropy followed by the ciphertext.
 * Unprotect splits the first 16 bytes back off as entropy, so its input must come from Protect on
 * the same user account.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Zenlavo
{
    public static class ProtectedDataUtils
    {

        private static readonly RandomNumberGenerator rnd = RandomNumberGenerator.Create();

        public static byte[] Protect(byte[] data)
        {
            var randBytes = new byte[16];
            rnd.GetBytes(randBytes);
            var protectedData = ProtectedData.Protect(data, randBytes, DataProtectionScope.CurrentUser);
            var protection = new byte[randBytes.Length + protectedData.Length];
            Array.Copy(randBytes, protection, randBytes.Length);
            Array.Copy(protectedData, 0, protection, randBytes.Length, protectedData.Length);
            return protection;
        }

        public static byte[] Unprotect(byte[] data)
        {
            var randBytes = new byte[16];
            Array.Copy(data, randBytes, randBytes.Length);
            // Input shorter than 16 bytes fails, since the length computed here goes negative.
            var protectedData = new byte[data.Length - randBytes.Length];
            Array.Copy(data, randBytes.Length, protectedData, 0, protectedData.Length);
            return ProtectedData.Unprotect(protectedData, randBytes, DataProtectionScope.CurrentUser);
        }

    }

}
