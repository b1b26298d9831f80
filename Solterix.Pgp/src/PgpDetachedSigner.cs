/*
 * Produces a detached binary-document signature for a file or stream, using a private key set
 * beforehand by one of the SetSigningInformation overloads. Sign writes only the raw, unarmored
 * signature packet.
 */
using System;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace Solterix.Pgp
{
    public class PgpDetachedSigner
    {
        public PgpPrivateKey SigningKey { get; private set; }
        public PublicKeyAlgorithmTag SigningKeyAlgorithm { get; private set; }
        public string SigningUserId { get; private set; }
        public HashAlgorithmTag SignatureHashAlgorithm { get; set; } = HashAlgorithmTag.Sha256;

        /// <summary>
        /// Rejects keys not marked for signing, then unlocks the private key with the passphrase
        /// and takes the algorithm from its public half.
        /// </summary>
        public void SetSigningInformation(PgpSecretKey secretKey, string passphrase)
        {
            if (!secretKey.IsSigningKey)
            {
                throw new Exception("The secret key is not valid for signing.");
            }

            SigningUserId = PgpUtils.GetFirstUserId(secretKey.PublicKey);
            SigningKey = secretKey.ExtractPrivateKey(passphrase.ToCharArray());
            SigningKeyAlgorithm = secretKey.PublicKey.Algorithm;
        }

        /// <summary>
        /// Stores the three parts as given, without any check, so the caller is responsible for
        /// supplying an algorithm that matches the key.
        /// </summary>
        public void SetSigningInformation(string signerUserId, PgpPrivateKey privateKey, PublicKeyAlgorithmTag signingKeyAlgorithm)
        {
            SigningUserId = signerUserId;
            SigningKey = privateKey;
            SigningKeyAlgorithm = signingKeyAlgorithm;
        }

        public void Sign(string inputFilename, string signatureFilename)
        {
            using (var inputStream = File.OpenRead(inputFilename))
            {
                using (var signatureStream = File.Create(signatureFilename))
                {
                    Sign(inputStream, signatureStream);
                }
            }
        }

        public void Sign(Stream inputStream, Stream signatureStream)
        {
            // SignatureHashAlgorithm defaults to SHA-256 and is read here, so changing it affects
            // only later calls.
            PgpSignatureGenerator signatureGenerator = new PgpSignatureGenerator(SigningKeyAlgorithm, SignatureHashAlgorithm);
            signatureGenerator.InitSign(PgpSignature.BinaryDocument, SigningKey);
            var outputStream = new BcpgOutputStream(signatureStream);

            int bytesRead = 0;
            byte[] buffer = new byte[4096];
            while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                signatureGenerator.Update(buffer, 0, bytesRead);
            }

            // The signature covers every byte read from the input. The BcpgOutputStream is flushed
            // but not disposed, and nothing here closes signatureStream.
            signatureGenerator.Generate().Encode(outputStream);
            outputStream.Flush();

            signatureStream.Flush();
        }
    }
}
