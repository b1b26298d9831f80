/*
 * Wraps PGP string encryption and decryption around the Solterix.Pgp encoder and decoder.
 * Encryption targets one public key with a freshly configured encoder. Decryption first unlocks
 * the private keys of a whole secret key ring with one password, then hands them to the decoder
 * through an in-memory key provider.
 */
using Solterix.Pgp;

using Org.BouncyCastle.Bcpg.OpenPgp;

namespace Fennedor.Common;

public static class FennedorEncryptionHelper
{
    public static string EncryptString(string message, PgpPublicKey publicKey)
    {
        var encoder = GetDefaultPgpEncoder();
        encoder.EncryptionKeys.Add(publicKey);
        return PgpEncryption.EncryptString(message, encoder);
    }

    public static string DecryptString(string message, PgpSecretKeyRing secretKeyRing, string password)
    {
        var decoder = new PgpDecoder(GetKeyProvider(secretKeyRing, password));
        return PgpEncryption.DecryptString(message, decoder);
    }

    public static IKeyProvider GetKeyProvider(PgpSecretKeyRing secretKeyRing, string password)
    {
        var keyProvider = new InMemoryKeyProvider();
        // Every secret key in the ring is unlocked with the same password, so all keys in the ring
        // must share that passphrase.
        foreach (var pgpSecretKey in secretKeyRing.GetSecretKeys().Cast<PgpSecretKey>())
        {
            var privateKey = pgpSecretKey.ExtractPrivateKeyUtf8(password.ToCharArray());
            keyProvider.AddKey(privateKey);
        }
        return keyProvider;
    }

    /// <summary>
    /// A new encoder is built on each call, so adding keys to one encoder never leaks into another.
    /// Output is compressed, integrity-protected and binary rather than ASCII-armored.
    /// </summary>
    public static PgpEncoder GetDefaultPgpEncoder()
    {
        return new PgpEncoder
        {
            EnableCompression = true,
            EnableIntegrityCheck = true,
            ArmoredOutput = false
        };
    }
}
