using Org.BouncyCastle.Bcpg.OpenPgp;

namespace GalbeRia.ServiceInterface.KeyStore;

/// <summary>
/// Re-protects private keys under a new password. There are overloads for old-style keys and for
/// master-key based keys.
/// </summary>
public interface IPrivateKeyReEncrypt
{
    /// <summary>
    /// Re-encrypt a old style private key with new password
    /// </summary>
    /// <param name="privateKey">The private key in PEM format.</param>
    /// <param name="passphrase">The password for the private key.</param>
    /// <returns>The private key in PEM format.</returns>
    public string ReEncryptKey(string privateKey, string passphrase);

    /// <summary>
    /// Re-encrypt a old style private key with new password
    /// </summary>
    /// <param name="privateKey">A <see cref="PgpSecretKeyRing"/> of the private key.</param>
    /// <param name="passphrase">The password for the private key.</param>
    /// <returns>A <see cref="PgpSecretKeyRing"/> of the re-encrypted private key.</returns>
    public PgpSecretKeyRing ReEncryptKey(PgpSecretKeyRing privateKey, string passphrase);
        
    /// <summary>
    /// Re-encrypt a master key based private key with new password
    /// </summary>
    /// <param name="privateKey">The private key in PEM format.</param>
    /// <param name="passwordKey">The password for the private key.</param>
    /// <param name="masterKey">The master key.</param>
    /// <returns>The private key in PEM format.</returns>
    public string ReEncryptKey(string privateKey, string passwordKey, PgpSecretKeyRing masterKey);

    /// <summary>
    /// Re-encrypt a master key based private key with new password
    /// </summary>
    /// <param name="privateKey">The private key in PEM format.</param>
    /// <param name="passwordKey">The password for the private key.</param>
    /// <param name="masterKey">A <see cref="PgpSecretKeyRing"/> of the master key.</param>
    /// <returns>A <see cref="PgpSecretKeyRing"/> of the re-encrypted private key.</returns>
    public PgpSecretKeyRing ReEncryptKey(PgpSecretKeyRing privateKey, string passwordKey, PgpSecretKeyRing masterKey);
}
