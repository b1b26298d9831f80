/*
 * Prints a summary of an OpenPGP stream, armored or binary, to the console. The packet loop
 * dispatches each top-level object to a printer. Most printers print only a heading, while
 * encrypted data lists and key rings print details of their entries, including key ids,
 * fingerprints and secret-key protection settings. Nested content is not decoded: compressed data
 * reports only its algorithm number, and literal data is skipped. Unknown objects are reported
 * rather than rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace Solterix.Pgp
{
    public class PgpDump
    {
        /// <summary>
        /// Kept as a field and replaced on each DumpPgpMessage call.
        /// </summary>
        PgpObjectFactory objectFactory;

        public void DumpPgpMessage(Stream messageStream)
        {
            objectFactory = new PgpObjectFactory(PgpUtilities.GetDecoderStream(messageStream));
            PgpObject pgpObject;

            // Objects are printed in stream order, so a key file prints each ring as it is read
            // and a message prints each outer packet.
            while ((pgpObject = objectFactory.NextPgpObject()) != null)
            {
                if (pgpObject is PgpMarker)
                {
                    DumpMarker(pgpObject as PgpMarker);
                }
                else if (pgpObject is PgpSignatureList)
                {
                    DumpSignatureList(pgpObject as PgpSignatureList);
                }
                else if (pgpObject is PgpOnePassSignatureList)
                {
                    DumpOnePassSignatureList(pgpObject as PgpOnePassSignatureList);
                }
                else if (pgpObject is PgpLiteralData)
                {
                    DumpLiteralData(pgpObject as PgpLiteralData);
                }
                else if (pgpObject is PgpCompressedData)
                {
                    DumpCompressedData(pgpObject as PgpCompressedData);
                }
                else if (pgpObject is PgpEncryptedDataList)
                {
                    DumpEncryptedDataList(pgpObject as PgpEncryptedDataList);
                }
                else if (pgpObject is PgpExperimental)
                {
                    DumpExperimental(pgpObject as PgpExperimental);
                }
                else if (pgpObject is PgpPublicKeyRing)
                {
                    DumpPgpPublicKeyRing(pgpObject as PgpPublicKeyRing);
                }
                else if (pgpObject is PgpSecretKeyRing)
                {
                    DumpPgpSecretKeyRing(pgpObject as PgpSecretKeyRing);
                }
                else
                {
                    Console.WriteLine("Unknown PgpObject.");
                }
            }
        }

        private void DumpMarker(PgpMarker marker)
        {
            Console.WriteLine("Marker:");
        }

        /// <summary>
        /// Signature lists print only a heading; their key ids and validity are not examined here.
        /// </summary>
        private void DumpSignatureList(PgpSignatureList signatureList)
        {
            Console.WriteLine("Signature List:");
        }

        private void DumpOnePassSignatureList(PgpOnePassSignatureList onePassSignatureList)
        {
            Console.WriteLine("One Pass Signature List:");
        }

        private void DumpLiteralData(PgpLiteralData literalData)
        {
            Console.WriteLine("Literal Data List packet:");
            // The content is read past, so the next packet starts where the factory reads.
            literalData.GetDataStream().CopyTo(Stream.Null);
        }

        private void DumpCompressedData(PgpCompressedData compressedData)
        {
            Console.WriteLine("Compressed Data:");
            // The algorithm enum is cast to int, so its numeric tag is printed instead of its
            // name.
            Console.WriteLine(String.Format("  Algorithm: {0}", (int)compressedData.Algorithm));
        }

        private void DumpEncryptedDataList(PgpEncryptedDataList encryptedDataList)
        {
            Console.WriteLine("Encrypted Data List:");
            // Count is the number of encrypted-data entries in the list; each entry is printed
            // below with its integrity flag.
            Console.WriteLine(string.Format("  Count: {0}", encryptedDataList.Count));

            foreach (var encryptedData in encryptedDataList.GetEncryptedDataObjects())
            {
                // An entry that is not PgpEncryptedData stops the whole dump with an exception
                // rather than a printed line.
                if (!(encryptedData is PgpEncryptedData))
                {
                    throw new Exception("Invalid data object in encrypted data list.");
                }

                DumpEncryptedData(encryptedData as PgpEncryptedData);
            }
        }

        private void DumpEncryptedData(PgpEncryptedData encryptedData)
        {
            Console.WriteLine("  Encrypted Data:");
            // Shows whether the entry carries an integrity check, which PgpDecoder requires before
            // it accepts decrypted data.
            Console.WriteLine(string.Format("    Integrity Protected: {0}", encryptedData.IsIntegrityProtected()));
        }

        private void DumpExperimental(PgpExperimental experimentalData)
        {
            Console.WriteLine("Experimental Data List:");
        }

        private void DumpPgpPublicKeyRing(PgpPublicKeyRing keyRing)
        {
            Console.WriteLine("PublicKeyRing:");
            foreach (var publicKey in keyRing.GetPublicKeys())
            {
                // Every key in the ring, primary and subkeys alike, gets the same block.
                DumpPgpPublicKey(publicKey as PgpPublicKey);
            }
        }

        private void DumpPgpSecretKeyRing(PgpSecretKeyRing keyRing)
        {
            Console.WriteLine("SecretKeyRing:");
            foreach (var item in keyRing.GetSecretKeys())
            {
                var secretKey = item as PgpSecretKey;
                // Each secret key is followed by its public half, so the output for one key shows
                // both its protection settings and its public attributes.
                DumpPgpSecretKey(secretKey);
                DumpPgpPublicKey(secretKey.PublicKey);
            }
        }

        private void DumpPgpPublicKey(PgpPublicKey publicKey)
        {
            // Called for keys from public rings and for the public half of each secret key, so
            // both kinds of ring share this layout.
            Console.WriteLine("  PublicKey:");
            Console.WriteLine(string.Format("    Algorithm: {0}", publicKey.Algorithm));
            Console.WriteLine(string.Format("    BitStrength: {0}", publicKey.BitStrength));
            Console.WriteLine(string.Format("    CreationTime: {0}", publicKey.CreationTime));
            Console.WriteLine(string.Format("    IsEncryptionKey: {0}", publicKey.IsEncryptionKey));
            Console.WriteLine(string.Format("    IsMasterKey: {0}", publicKey.IsMasterKey));
            // Key ids and the fingerprint go through PgpUtils helpers, while the other values
            // print in their default string form.
            Console.WriteLine("    KeyId: " + PgpUtils.KeyIdToString(publicKey.KeyId));
            // ValidSeconds counts from CreationTime; BouncyCastle reports 0 when the key does not
            // expire.
            Console.WriteLine(string.Format("    ValidSeconds: {0}", publicKey.GetValidSeconds()));
            Console.WriteLine(string.Format("    Version: {0}", publicKey.Version));
            Console.WriteLine("    Fingerprint: " + PgpUtils.ByteArrayToHex(publicKey.GetFingerprint()));
        }

        private void DumpPgpSecretKey(PgpSecretKey secretKey)
        {
            Console.WriteLine("  SecretKey:");
            Console.WriteLine(string.Format("    IsMasterKey: {0}", secretKey.IsMasterKey));
            // IsPrivateKeyEmpty tells whether the packet holds the secret material at all; the
            // remaining fields print either way.
            Console.WriteLine(string.Format("    IsPrivateKeyEmpty: {0}", secretKey.IsPrivateKeyEmpty));
            Console.WriteLine(string.Format("    IsSigningKey: {0}", secretKey.IsSigningKey));
            Console.WriteLine(string.Format("    KeyEncryptionAlgorithm: {0}", secretKey.KeyEncryptionAlgorithm));
            Console.WriteLine("    KeyId: " + PgpUtils.KeyIdToString(secretKey.KeyId));
            Console.WriteLine(string.Format("    S2kUsage: {0}", secretKey.S2kUsage));

            // S2k can be null, so its details are printed only when it is present.
            if (secretKey.S2k != null)
            {
                Console.WriteLine("    S2k:");
                Console.WriteLine(string.Format("      HashAlgorithm: {0}", secretKey.S2k.HashAlgorithm));
                Console.WriteLine(string.Format("      IterationCount: {0}", secretKey.S2k.IterationCount));
                Console.WriteLine(string.Format("      ProtectionMode: {0}", secretKey.S2k.ProtectionMode));
                Console.WriteLine(string.Format("      Type: {0}", secretKey.S2k.Type));
            }

            Console.WriteLine("    UserAttributes:");
            // Attributes and user ids print in their default string form, and the headings appear
            // even when the lists are empty.
            foreach (var item in secretKey.UserAttributes)
            {
                Console.WriteLine(string.Format("      UserAttribute: {0}", item));
            }

            Console.WriteLine("    UserIds:");
            foreach (var item in secretKey.UserIds)
            {
                Console.WriteLine(string.Format("      UserId: {0}", item));
            }
        }
    }
}
