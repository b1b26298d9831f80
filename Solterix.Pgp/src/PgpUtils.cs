using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.OpenSsl;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Solterix.Pgp
{
    public class PgpUtils
    {
        public static string ByteArrayToHex(byte[] data)
        {
            var sb = new StringBuilder();

            foreach (var b in data)
            {
                // Lowercase two-digit hex per byte, so the output length is always twice the input
                // length; an empty array gives an empty string.
                sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }

        public static string KeyIdToString(long keyId)
        {
            // BitConverter yields the host's byte order, so the reversal gives
            // most-significant-byte-first hex only on little-endian hosts; for example key id
            // 0x1234 becomes "0000000000001234".
            return ByteArrayToHex(BitConverter.GetBytes(keyId).Reverse().ToArray()).ToUpper();
        }

        public static string FingerprintToString(byte[] fingerprint)
        {
            return ByteArrayToHex(fingerprint).ToUpper();
        }

        public static string GetFirstUserId(PgpPublicKey publicKey)
        {
            foreach (var userId in publicKey.GetUserIds())
            {
                // Returns on the first iteration, so only the first user id in keyring order is
                // used; a key with no user ids yields null.
                return (string)userId;
            }

            return null;
        }

        #region < PUBLIC KEY FUNCTIONS >

        /// <summary>
        /// Loads a public key from the specified file.
        /// </summary>
        /// <param name="filename">Path to the file containing the public key.</param>
        /// <returns>Loaded public key.</returns>
        public static PgpPublicKeyRing LoadPublicKey(string filename)
        {
            using (var stream = File.OpenRead(filename))
            {
                return LoadPublicKey(stream);
            }
        }

        public static PgpPublicKeyRing LoadPublicKeyFromString(string armoredKey)
        {
            // Armored keys are plain ASCII, so the ASCII encoding keeps every byte of valid armor.
            using (var stream = new MemoryStream(Encoding.ASCII.GetBytes(armoredKey)))
            {
                return LoadPublicKey(stream);
            }
        }

        /// <summary>
        /// Loads a public key from an input stream.
        /// </summary>
        /// <param name="stream">Stream containing a public key.</param>
        /// <returns>Loaded public key.</returns>
        public static PgpPublicKeyRing LoadPublicKey(Stream stream)
        {
            // The decoder stream accepts both armored and binary input, so callers need not know
            // which format the source uses.
            return new PgpPublicKeyRing(PgpUtilities.GetDecoderStream(stream));
        }

        public static void SavePublicKey(string filename, PgpPublicKeyRing publicKey, bool armor = true)
        {
            using (var stream = File.Create(filename))
            {
                SavePublicKey(stream, publicKey, armor);
            }
        }

        public static string SavePublicKeyToString(PgpPublicKeyRing publicKey)
        {
            using (var stream = new MemoryStream())
            {
                SavePublicKey(stream, publicKey);

                // Rewinds after writing so the reader starts at the armor header rather than at
                // the end of the buffer.
                stream.Position = 0;

                // The string overload always armors, so the buffer holds ASCII text and reading it
                // back as a string is meaningful.
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Saves a public key to an output stream.
        /// </summary>
        /// <param name="outputStream">Stream to write the public key to.</param>
        /// <param name="publicKey">Public key to save.</param>
        /// <param name="armor">Should the key be armored?</param>
        public static void SavePublicKey(Stream outputStream, PgpPublicKeyRing publicKey, bool armor = true)
        {
            if (armor)
            {
                // Only the local parameter is rebound; the caller keeps its own reference to the
                // underlying stream, which stays open.
                outputStream = new Org.BouncyCastle.Bcpg.ArmoredOutputStream(outputStream);
            }

            publicKey.Encode(outputStream);

            if (armor)
            {
                // Disposing the armor wrapper writes the armor trailer and checksum; without it
                // the armored text is truncated. The library does not close the caller's stream
                // here, since the file and memory wrappers still use it afterwards.
                outputStream.Dispose();
            }
        }

        /// <summary>
        /// Finds the first key which is an "encryption key" in the keyring.
        /// </summary>
        /// <param name="publicKeyRing">Keyring to be searched.</param>
        /// <returns>Found key suitable for encryption.</returns>
        public static PgpPublicKey GetEncryptionKey(PgpPublicKeyRing publicKeyRing)
        {
            // Keys are checked in keyring order, so the master key wins over subkeys when both can
            // encrypt; returns null if none can.
            foreach (PgpPublicKey publicKey in publicKeyRing.GetPublicKeys().Cast<PgpPublicKey>())
            {
                if (publicKey.IsEncryptionKey)
                {
                    return publicKey;
                }
            }

            return null;
        }

        #endregion

        #region < SECRET KEY FUNCTIONS >

        /// <summary>
        /// Loads a secret key from the specified file.
        /// </summary>
        /// <param name="filename">Path to the file containing the secret key.</param>
        /// <returns>Loaded secret key.</returns>
        public static PgpSecretKeyRing LoadSecretKey(string filename)
        {
            using (var stream = File.OpenRead(filename))
            {
                return LoadSecretKey(stream);
            }
        }

        public static PgpSecretKeyRing LoadSecretKeyFromString(string armoredKey)
        {
            using (var stream = new MemoryStream(Encoding.ASCII.GetBytes(armoredKey)))
            {
                return LoadSecretKey(stream);
            }
        }

        /// <summary>
        /// Loads a secret key from an input stream.
        /// </summary>
        /// <param name="stream">Stream containing a secret key.</param>
        /// <returns>Loaded secret key.</returns>
        public static PgpSecretKeyRing LoadSecretKey(Stream stream)
        {
            // Accepts armored or binary secret keyrings alike; the secret material stays encrypted
            // and is not unlocked here.
            return new PgpSecretKeyRing(PgpUtilities.GetDecoderStream(stream));
        }

        public static void SaveSecretKey(string filename, PgpSecretKeyRing secretKeyRing, bool armor = true)
        {
            using (var stream = File.Create(filename))
            {
                SaveSecretKey(stream, secretKeyRing, armor);
            }
        }

        public static string SaveSecretKeyToString(PgpSecretKeyRing secretKeyRing)
        {
            using (var stream = new MemoryStream())
            {
                SaveSecretKey(stream, secretKeyRing);

                stream.Position = 0;

                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Saves a secret key to an output stream.
        /// </summary>
        /// <param name="outputStream">Stream to write the secret key to.</param>
        /// <param name="secretKeyRing">Secret key to save.</param>
        /// <param name="armor">Should the key be armored?</param>
        public static void SaveSecretKey(Stream outputStream, PgpSecretKeyRing secretKeyRing, bool armor = true)
        {
            if (armor)
            {
                // Same wrapping as the public key path; the wrapper must be disposed after
                // encoding so the armor trailer is written.
                outputStream = new Org.BouncyCastle.Bcpg.ArmoredOutputStream(outputStream);
            }

            secretKeyRing.Encode(outputStream);

            if (armor)
            {
                outputStream.Dispose();
            }
        }

        /// <summary>
        /// Finds the first key which is an "signing key" in the keyring.
        /// </summary>
        /// <param name="secretKeyRing">Keyring to be searched.</param>
        /// <returns>Found key suitable for signing.</returns>
        public static PgpSecretKey GetSigningKey(PgpSecretKeyRing secretKeyRing)
        {
            // Returns the first signing-capable key in keyring order, or null when the keyring has
            // none.
            foreach (PgpSecretKey secretKey in secretKeyRing.GetSecretKeys().Cast<PgpSecretKey>())
            {
                if (secretKey.IsSigningKey)
                {
                    return secretKey;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the first key which is an "encryption key" in the keyring.
        /// </summary>
        /// <param name="secretKeyRing">Keyring to be searched.</param>
        /// <returns>Found key suitable for encryption.</returns>
        public static PgpSecretKey GetEncryptionKey(PgpSecretKeyRing secretKeyRing)
        {
            foreach (PgpSecretKey secretKey in secretKeyRing.GetSecretKeys().Cast<PgpSecretKey>())
            {
                // Encryption ability is a property of the public half, so the check goes through
                // the embedded public key.
                if (secretKey.PublicKey.IsEncryptionKey)
                {
                    return secretKey;
                }
            }

            return null;
        }

        #endregion
    }
}
