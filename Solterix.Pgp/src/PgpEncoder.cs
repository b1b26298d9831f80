/*
 * Builds an OpenPGP message from an input stream. The bytes are optionally signed with a one-pass
 * signature and optionally compressed, then wrapped as a binary literal packet and encrypted to
 * every listed public key and to an optional password, with optional ASCII armor around the
 * result. Settings are public properties read when Encode runs, so they must be set before the
 * call, and signing also needs SetSigningInformation first. Encode stores the destination in a
 * field; EncodeDataStream stacks the layer streams over it, writes the data through the innermost
 * one and closes them from the inside out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace Solterix.Pgp
{
    public class PgpEncoder
    {
        /// <summary>
        /// Used only when EnableCompression is true.
        /// </summary>
        public CompressionAlgorithmTag CompressionAlgorithm { get; set; } = CompressionAlgorithmTag.Zip;
        /// <summary>
        /// Hash used for the signature when EnableSigning is true.
        /// </summary>
        public HashAlgorithmTag SignatureHashAlgorithm { get; set; } = HashAlgorithmTag.Sha256;
        public SymmetricKeyAlgorithmTag SymmetricKeyAlgorithm { get; set; } = SymmetricKeyAlgorithmTag.Aes256;
        /// <summary>
        /// Each key becomes one public-key recipient in CreateEncryptionDataGenerator; together
        /// with EncryptionPassword these are the ways the message can be opened.
        /// </summary>
        public List<PgpPublicKey> EncryptionKeys { get; set; } = new List<PgpPublicKey>();

        public bool EnableCompression { get; set; } = false;
        public bool EnableSigning { get; set; } = false;

        /// <summary>
        /// These three are set only through SetSigningInformation and are read when EnableSigning
        /// is true.
        /// </summary>
        public PgpPrivateKey SigningKey { get; private set; }
        public PublicKeyAlgorithmTag SigningKeyAlgorithm { get; private set; }
        public string SigningUserId { get; private set; }

        /// <summary>
        /// Passed to the encrypted-data generator; when true the message carries a modification
        /// detection code that a reader can check.
        /// </summary>
        public bool EnableIntegrityCheck { get; set; } = true;

        /// <summary>
        /// A non-empty value adds a password method next to the recipient keys; null or empty adds
        /// none.
        /// </summary>
        public string EncryptionPassword { get; set; }

        public bool ArmoredOutput { get; set; } = false;

        /// <summary>
        /// Holds the destination for the current Encode call and is replaced by the armor wrapper
        /// when ArmoredOutput is set, so one encoder runs one Encode at a time.
        /// </summary>
        private Stream _outputStream;
        /// <summary>
        /// Keeps the key's first user id, or null when it has none, unlocks the private key with
        /// the passphrase and records the public key algorithm that the signature generator needs.
        /// A key not marked for signing is rejected with ArgumentException.
        /// </summary>
        public void SetSigningInformation(PgpSecretKey secretKey, string passphrase)
        {
            if (!secretKey.IsSigningKey)
            {
                throw new ArgumentException("Key is not a signing key");
            }

            string keyUserId = null;
            // The loop exits after one item, so only the first user id is kept.
            foreach (string potentialUserId in secretKey.UserIds)
            {
                keyUserId = potentialUserId;
                break;
            }

            SigningUserId = keyUserId;
            SigningKey = secretKey.ExtractPrivateKey(passphrase.ToCharArray());
            SigningKeyAlgorithm = secretKey.PublicKey.Algorithm;
        }

        /// <summary>
        /// Sets the three signing fields as given, without the signing-key check of the public
        /// overload.
        /// </summary>
        private void SetSigningInformation(string signerUserId, PgpPrivateKey privateKey,
            PublicKeyAlgorithmTag signingKeyAlgorithm)
        {
            SigningUserId = signerUserId;
            SigningKey = privateKey;
            SigningKeyAlgorithm = signingKeyAlgorithm;
        }

        public void Encode(Stream inputStream, Stream outStream)
        {
            _outputStream = outStream;
            EncodeDataStream(inputStream);
        }

        private void EncodeDataStream(Stream inputStream)
        {
            // The generator is built first so all recipients and the password are known before its
            // stream opens.
            PgpEncryptedDataGenerator encryptionDataGenerator = CreateEncryptionDataGenerator();

            // Armor wraps the raw destination, so every packet written below ends up armored.
            if (ArmoredOutput)
            {
                _outputStream = new ArmoredOutputStream(_outputStream);
            }

            // Passing a 4096-byte buffer (1 << 12) opens the encrypted packet in partial-length
            // chunks, so the total size need not be known up front.
            Stream encryptionStream = encryptionDataGenerator.Open(_outputStream, new byte[1 << 12]);

            PgpLiteralDataGenerator pgpLiteralDataGenerator = new PgpLiteralDataGenerator();

            Stream literalDataStream;
            Stream workingStream = null;

            // Compression sits inside the encryption layer, so data is compressed before it is
            // encrypted.
            if (EnableCompression)
            {
                workingStream = new PgpCompressedDataGenerator(CompressionAlgorithm).Open(encryptionStream);
            }
            else
            {
                workingStream = encryptionStream;
            }

            PgpSignatureGenerator signatureGenerator = null;

            // The one-pass signature packet must come before the literal data; the full signature
            // packet follows after it.
            if (EnableSigning)
            {
                signatureGenerator =
                    new PgpSignatureGenerator(SigningKeyAlgorithm, SignatureHashAlgorithm);
                // BinaryDocument signs the input bytes exactly as read, with no line-ending
                // handling.
                signatureGenerator.InitSign(PgpSignature.BinaryDocument, SigningKey);

                PgpSignatureSubpacketGenerator signatureSubpacketGenerator = new PgpSignatureSubpacketGenerator();
                // A key without user ids, such as a subkey, signs without the signer's user id.
                if (SigningUserId != null)
                {
                    signatureSubpacketGenerator.SetSignerUserId(false, SigningUserId);
                }
                signatureGenerator.SetHashedSubpackets(signatureSubpacketGenerator.Generate());
                signatureGenerator.GenerateOnePassVersion(false).Encode(workingStream);
            }
            
            // A stream without a length, such as a pipe, is written in partial-length packets.
            literalDataStream = inputStream.CanSeek ? pgpLiteralDataGenerator.Open(workingStream, PgpLiteralData.Binary, "",
                inputStream.Length, DateTime.Now) : pgpLiteralDataGenerator.Open(workingStream, PgpLiteralData.Binary, "", DateTime.Now, new byte[1 << 12]);

            // Each chunk goes both into the literal packet and into the signature hash, so the
            // signature covers exactly the input bytes.
            int bytesRead = 0;
            byte[] buffer = new byte[1 << 12];
            while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                literalDataStream.Write(buffer, 0, bytesRead);

                if (EnableSigning)
                {
                    signatureGenerator.Update(buffer, 0, bytesRead);
                }
            }

            // The signature goes into workingStream, outside the literal packet, as the partner of
            // the one-pass packet.
            if (EnableSigning)
            {
                signatureGenerator.Generate().Encode(workingStream);
            }

            // close all streams.
            literalDataStream.Close();
            // With compression off, workingStream is the encryption stream itself, so this close
            // also finishes encryption; that is why the close below is conditional.
            workingStream.Close();

            if (EnableCompression)
            {
                encryptionStream.Close();
            }

            // Here _outputStream is the armor wrapper; closing it finishes the armored text. The
            // caller's own stream is never closed by this method.
            if (ArmoredOutput)
            {
                _outputStream.Close();
            }
        }

        /// <summary>
        /// Creates the generator with the chosen cipher and integrity flag, then adds one method
        /// per recipient key and one for the password. For example, two keys and a password give
        /// three methods, any of which can recover the session key.
        /// </summary>
        private PgpEncryptedDataGenerator CreateEncryptionDataGenerator()
        {
            PgpEncryptedDataGenerator encryptionDataGenerator = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithm, EnableIntegrityCheck);

            foreach (PgpPublicKey receiverKey in EncryptionKeys)
            {
                encryptionDataGenerator.AddMethod(receiverKey);
            }

            if (!string.IsNullOrEmpty(EncryptionPassword))
            {
                // The password is turned into a key with SHA-256 as the string-to-key hash.
                encryptionDataGenerator.AddMethod(EncryptionPassword.ToCharArray(), HashAlgorithmTag.Sha256);
            }

            return encryptionDataGenerator;
        }
    }
}
