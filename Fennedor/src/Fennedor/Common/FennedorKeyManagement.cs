/*
 * Creates a user's OpenPGP key material and derives two separate secrets from a username and
 * password. Generated key rings are packed into a Client.Keys record with a fingerprint, the
 * serialized rings and every key id. The password hash and the password key both use an iterated,
 * salted SHA-256 S2K to make a 256-bit AES key, returned as Base64. Their salts come from
 * different slices of SHA-256("fennedor" + lowercased username), and their iteration bytes differ,
 * so the two outputs differ for the same input. The salt is deterministic, so equal inputs always
 * give equal outputs. The Async variants only move the CPU-bound work onto the thread pool.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Solterix.Pgp;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace Fennedor.Common;

public class FennedorKeyManagement
{
    public class PgpKeyPair
    {
        public PgpSecretKeyRing SecretKey { get; set; }
        public PgpPublicKeyRing PublicKey { get; set; }
    }

    public static Client.Keys GenerateUserKeys(string username, string password)
    {
        var keyPair = GenerateKeyPair(username, password);
        return BuildUserKeys(username, keyPair);
    }
    
    public static async Task<Client.Keys> GenerateUserKeysAsync(string username, string password)
    {
        var keyPair = await GenerateKeyPairAsync(username, password);
        return BuildUserKeys(username, keyPair);
    }

    private static Client.Keys BuildUserKeys(string username, PgpKeyPair keyPair)
    {
        // The fingerprint is taken from the ring's first public key. The ring's own identity keeps
        // the username as given, while UserId is lowercased.
        var fingerprint = PgpUtils.FingerprintToString(keyPair.PublicKey.GetPublicKey().GetFingerprint());
        var pgpSecretKey = PgpUtils.SaveSecretKeyToString(keyPair.SecretKey);
        var pgpPublicKey = PgpUtils.SavePublicKeyToString(keyPair.PublicKey);
        var keys = new Client.Keys
        {
            UserId = username.ToLower(),
            Fingerprint = fingerprint,
            PgpSecretKey = pgpSecretKey,
            PgpPublicKey = pgpPublicKey,
            Version = 1
        };
        // Every public key in the ring is listed, the primary key and any subkeys alike, so a
        // message to any of them can be matched to this user.
        foreach (var key in keyPair.PublicKey.GetPublicKeys().OfType<PgpPublicKey>())
            keys.KeyIds.Add(PgpUtils.KeyIdToString(key.KeyId));
        return keys;
    }

    private static byte[] ComputeSha256Hash(byte[] rawData)
    {
        using (var sha256Hash = SHA256.Create())
        {
            return sha256Hash.ComputeHash(rawData);
        }
    }

    /// <summary>
    /// This decodes an RFC 4880 coded count byte into the number of bytes to hash. The low nibble
    /// adds to 16, and the high nibble plus 6 is the shift. For example, c = 224 (0xE0) gives 16
    /// &lt;&lt; 20 = 16,777,216, and c = 227 (0xE3) gives 19 &lt;&lt; 20 = 19,922,944.
    /// </summary>
    public static int CalculateIterationCount(byte c)
    {
        // https://datatracker.ietf.org/doc/html/rfc4880#section-3.7.1.3
        return (16 + (c & 15)) << ((c >> 4) + 6);
    }

    private static byte[] GetSaltForPasswordHash(string username)
    {
        // Username is very low enrtoy in this case, therefore we just rely on it and
        // don't include further randomness.
        return ComputeSha256Hash(Encoding.UTF8.GetBytes("fennedor" + username)).Skip(24).Take(8).ToArray();
    }

    private static byte[] GetSaltForPasswordKey(string username)
    {
        // Username is very low enrtoy in this case, therefore we just rely on it and
        // don't include further randomness.
        return ComputeSha256Hash(Encoding.UTF8.GetBytes("fennedor" + username)).Take(8).ToArray();
    }

    private static S2k GenerateS2kForPasswordHash(string username)
    {
        // This is the coded count byte, not a raw count. Decoded as by CalculateIterationCount, it
        // means 16,777,216 hashed bytes.
        var itCount = 224;
        // Use username as salt
        var saltBytes = GetSaltForPasswordHash(username);
        var s2k = new S2k(HashAlgorithmTag.Sha256, saltBytes, itCount);
        return s2k;
    }

    private static S2k GenerateS2kForPasswordKey(string username)
    {
        // Coded count 227 decodes to 19,922,944 hashed bytes, which is more work than the password
        // hash.
        var itCount = 227;
        // Use username as salt
        var saltBytes = GetSaltForPasswordKey(username);
        var s2k = new S2k(HashAlgorithmTag.Sha256, saltBytes, itCount);
        return s2k;
    }

    public static string GetPasswordHash(string username, string password)
    {
        if (String.IsNullOrEmpty(username))
        {
            throw new ArgumentException("username must not be null or empty");
        }
        if (String.IsNullOrEmpty(password))
        {
            throw new ArgumentException("password must not be null or empty");
        }

        // Make sure, the username is not case sensitive!
        username = username.ToLower();

        var s2k = GenerateS2kForPasswordHash(username);
        var key = PgpUtilities.MakeKeyFromPassPhraseUtf8(SymmetricKeyAlgorithmTag.Aes256, s2k, password.ToCharArray());

        // An AES-256 key is 32 bytes, so the result is always a 44-character Base64 string.
        return Convert.ToBase64String(key.GetKey());
    }
    
    public static async Task<string> GetPasswordHashAsync(string username, string password)
    {
        return await Task.Run(() => GetPasswordHash(username, password));
    }

    public static string GetPasswordKey(string username, string password)
    {
        if (String.IsNullOrEmpty(username))
        {
            throw new ArgumentException("username must not be null or empty");
        }
        if (String.IsNullOrEmpty(password))
        {
            throw new ArgumentException("password must not be null or empty");
        }

        // Make sure, the username is not case sensitive!
        username = username.ToLower();

        var s2k = GenerateS2kForPasswordKey(username);
        var key = PgpUtilities.MakeKeyFromPassPhraseUtf8(SymmetricKeyAlgorithmTag.Aes256, s2k, password.ToCharArray());

        return Convert.ToBase64String(key.GetKey());
    }
    
    public static async Task<string> GetPasswordKeyAsync(string username, string password)
    {
        return await Task.Run(() => GetPasswordKey(username, password));
    }

    public static PgpKeyPair GenerateKeyPair(string username, string password)
    {
        var keyGenerator = new PgpKeyGenerator();
        // The generator fills its SecretKeyRing and PublicKeyRing properties, and those are read
        // right after this call.
        keyGenerator.GenerateKeyRingWithRsaKeys(username, password);
        return new PgpKeyPair
        {
            SecretKey = keyGenerator.SecretKeyRing,
            PublicKey = keyGenerator.PublicKeyRing
        };
    }
    
    public static async Task<PgpKeyPair> GenerateKeyPairAsync(string username, string password)
    {
        return await Task.Run(() => GenerateKeyPair(username, password));
    }
}
