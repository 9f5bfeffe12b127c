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

            using (var RSA = new RSACryptoServiceProvider())
            using (var sh = new SHA256Managed())
            {
                RSA.ImportParameters(privateKey);

                var dataHash = sh.ComputeHash(data);

                return RSA.SignHash(dataHash, "SHA256");
            }
        }

        public static bool Verify(Stream data, byte[] signature, RSAParameters publicKey)
        {

            if (data == null) throw new ArgumentNullException("data");
            if (signature == null) throw new ArgumentNullException("signature");

            using (var RSA = new RSACryptoServiceProvider())
            using (var sh = new SHA256Managed())
            {
                RSA.ImportParameters(publicKey);

                var dataHash = sh.ComputeHash(data);

                return RSA.VerifyHash(dataHash, "SHA256", signature);
            }
        }

    }

}
