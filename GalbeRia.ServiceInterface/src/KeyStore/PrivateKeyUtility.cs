using Fennedor.Common;
using Microsoft.Extensions.Configuration;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Solterix.Pgp;

namespace GalbeRia.ServiceInterface.KeyStore;

/// <summary>
/// Moves private keys under the local secret (App:EncryptionKey, empty when unset).
/// </summary>
public class PrivateKeyUtility : IPrivateKeyReEncrypt
{
    private readonly string _encryptionKey;

    public PrivateKeyUtility(IConfiguration configuration)
    {
        _encryptionKey = configuration.GetValue<string>("App:EncryptionKey") ?? "";
    }

    /// <inheritdoc />
    public string ReEncryptKey(string privateKey, string passphrase)
    {
        return PgpUtils.SaveSecretKeyToString(ReEncryptKey(PgpUtils.LoadSecretKeyFromString(privateKey), passphrase));
    }

    /// <inheritdoc />
    public PgpSecretKeyRing ReEncryptKey(PgpSecretKeyRing privateKey, string passphrase)
    {
        return PgpKeyUtils.CopySecretKeyRingWithNewPassword(privateKey, passphrase, _encryptionKey);
    }

    /// <inheritdoc />
    public string ReEncryptKey(string privateKey, string passwordKey, PgpSecretKeyRing masterKey)
    {
        return PgpUtils.SaveSecretKeyToString(ReEncryptKey(PgpUtils.LoadSecretKeyFromString(privateKey), passwordKey, masterKey));
    }

    /// <inheritdoc />
    public PgpSecretKeyRing ReEncryptKey(PgpSecretKeyRing privateKey, string passwordKey, PgpSecretKeyRing masterKey)
    {
        // The password key is encrypted to the master key, which is kept under the local secret.
        var decryptedPasswordKey = FennedorEncryptionHelper.DecryptString(passwordKey, masterKey, _encryptionKey);
        return ReEncryptKey(privateKey, decryptedPasswordKey);
    }
}
