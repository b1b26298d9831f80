/*
 * Static helpers that turn a string into an OpenPGP message and back, using in-memory streams
 * around PgpEncoder and PgpDecoder. Strings become bytes as UTF-8 on the way in, and decrypted
 * bytes are read back as text.
 */
using System.IO;
using System.Text;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace Solterix.Pgp
{
    public class PgpEncryption
    {
        /// <summary>
        /// Uses a fresh encoder with its defaults (AES-256, integrity check, no compression or
        /// signing) plus the one recipient key.
        /// </summary>
        public static string EncryptString(string message, PgpPublicKey publicKey, bool armored = false)
        {
            PgpEncoder encoder = new PgpEncoder();
            encoder.ArmoredOutput = armored;
            encoder.EncryptionKeys.Add(publicKey);

            return EncryptString(message, encoder);
        }

        public static string EncryptString(string message, PgpEncoder encoder)
        {
            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            {
                using (MemoryStream outputStream = new MemoryStream())
                {
                    encoder.Encode(inputStream, outputStream);
                    // Rewinds the buffer that Encode filled so it can be read from the start.
                    outputStream.Position = 0;
                    
                    // Armored output is already text and is returned as is; binary output is
                    // turned into a string by Base64.FromByteArray.
                    if (encoder.ArmoredOutput)
                    {
                        using (StreamReader reader = new StreamReader(outputStream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                    else
                    {
                        return Base64.FromByteArray(outputStream.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Unlocks every secret key in the ring with the same password and offers them all to the
        /// decoder, so each key in the ring must open with that password.
        /// </summary>
        public static string DecryptString(string message, PgpSecretKeyRing secretKeyRing, string password)
        {
            InMemoryKeyProvider provider = new InMemoryKeyProvider();
            
            foreach (PgpSecretKey secretKey in secretKeyRing.GetSecretKeys())
            {
                PgpPrivateKey privateKey = secretKey.ExtractPrivateKeyUtf8(password.ToCharArray());
                provider.AddKey(privateKey);
            }

            return DecryptString(message, provider);
        }

        public static string DecryptString(string message, IKeyProvider keyProvider)
        {
            PgpDecoder decoder = new PgpDecoder(keyProvider);
            return DecryptString(message, decoder);
        }

        public static string DecryptString(string message, PgpDecoder decoder)
        {
            // The message reaches the decoder as its UTF-8 bytes, and the decoded output is read
            // back through a StreamReader.
            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            {
                using (MemoryStream outputStream = new MemoryStream())
                {
                    decoder.Decode(inputStream, outputStream);
                    outputStream.Position = 0;
                    using (StreamReader reader = new StreamReader(outputStream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }
    }
}
