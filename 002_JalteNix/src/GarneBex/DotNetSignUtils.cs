/*
 * Produces and checks RSA signatures over the SHA-256 digest of a stream. Sign imports a private
 * key and signs the digest. Verify imports a public key and checks the given signature against the
 * digest. Both hash the stream from its current position to its end.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace GarneBex
{
    public class DotNetSignUtils
    {

        public static byte[] Sign(Stream data, RSAParameters privateKey)
        {
            if (data == null) throw new ArgumentNullException("data");

            using (var rsa = new RSACryptoServiceProvider())
            using (var sha256 = new SHA256Managed())
            {
                rsa.ImportParameters(privateKey);

                var dataHash = sha256.ComputeHash(data);

                return rsa.SignHash(dataHash, "SHA256");
            }
        }

        public static bool Verify(Stream data, byte[] signature, RSAParameters publicKey)
        {

            if (data == null) throw new ArgumentNullException("data");
            if (signature == null) throw new ArgumentNullException("signature");

            using (var rsa = new RSACryptoServiceProvider())
            using (var sha256 = new SHA256Managed())
            {
                rsa.ImportParameters(publicKey);

                var dataHash = sha256.ComputeHash(data);

                // VerifyHash reports a mismatch by returning false rather than throwing.
                return rsa.VerifyHash(dataHash, "SHA256", signature);
            }
        }

    }

}
