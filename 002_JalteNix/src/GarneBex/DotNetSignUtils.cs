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

            var RSA = new RSACryptoServiceProvider();
            RSA.ImportParameters(privateKey);

            var sh = new SHA256Managed();
            var dataHash = sh.ComputeHash(data);

            return RSA.SignHash(dataHash, "SHA256");
        }

        public static bool Verify(Stream data, byte[] signature, RSAParameters publicKey)
        {

            if (data == null) throw new ArgumentNullException("data");
            if (signature == null) throw new ArgumentNullException("signature");

            var RSA = new RSACryptoServiceProvider();
            RSA.ImportParameters(publicKey);

            var sh = new SHA256Managed();
            var dataHash = sh.ComputeHash(data);

            return RSA.VerifyHash(dataHash, "SHA256", signature);
        }

    }

}
