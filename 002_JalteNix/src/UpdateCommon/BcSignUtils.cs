/*
 * Generates RSA keys, and signs and verifies data with RSA-PSS over SHA-256, streaming the data
 * into the signer through the BlockUpdate extension. A signature verifies only against the public
 * half of the key that produced it. Sign and Verify both consume the stream from its current
 * position to the end, so a stream must be rewound before it is used again.
 */
using System;
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using GarneBex;

namespace UpdateCommon
{
    public class BcSignUtils
    {
        public static AsymmetricCipherKeyPair GenerateKeys(int keySizeInBits)
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), keySizeInBits));

            return generator.GenerateKeyPair();
        }

        public static byte[] Sign(Stream data, AsymmetricKeyParameter privateKey)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (privateKey == null)
            {
                throw new ArgumentNullException("privateKey");
            }

            PssSigner signer = new PssSigner(new RsaBlindedEngine(), new Sha256Digest());
            // The random source supplies the PSS salt, so signing the same data twice gives
            // different signatures that both verify.
            signer.Init(true, new ParametersWithRandom(privateKey, new SecureRandom()));
            signer.BlockUpdate(data);
            return signer.GenerateSignature();
        }

        public static bool Verify(Stream data, byte[] signature, AsymmetricKeyParameter publicKey)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (signature == null)
            {
                throw new ArgumentNullException("signature");
            }
            if (publicKey == null)
            {
                throw new ArgumentNullException("publicKey");
            }

            PssSigner signer = new PssSigner(new RsaBlindedEngine(), new Sha256Digest());

            signer.Init(false, publicKey);
            signer.BlockUpdate(data);
            bool res = false;
            // Any exception raised while checking a malformed or mismatched signature is reported
            // as false instead of being thrown.
            try
            {
                res = signer.VerifySignature(signature);
            }
            catch
            {
            }
            return res;
        }
    }
}
