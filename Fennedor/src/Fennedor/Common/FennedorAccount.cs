/*
 * Stores a user's account, including the secret key ring serialized as a string, and supplies what
 * the encoder needs from a sender: the secret key, its passphrase and its key ID. The passphrase
 * is either the plain Password or, when UsePasswordKey is set, a key derived from username and
 * password through FennedorKeyManagement and then cached. Password and PasswordHash are marked
 * IgnoreDataMember, so data-contract serialization leaves them out and keeps only the encrypted
 * forms.
 */
namespace Fennedor.Common;

using System.Runtime.Serialization;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Solterix.Pgp;

public class FennedorAccount: IFennedorSender
{
    /// <summary>
    /// Caches the derived passphrase; it is filled on first use and is not cleared when Username or
    /// Password change afterwards.
    /// </summary>
    private string _passwordKey;

    public string Username { get; set; }

    /// <summary>
    /// Recomputed on every read by parsing EncryptedKey; null when the account holds no key.
    /// </summary>
    public string KeyId => GetKeyId();

    public List<string> KeyIds { get; set; }

    public string EncryptedPassword { get; set; }
    public string EncryptedPasswordHash { get; set; }
    public string EncryptedKey { get; set; }
    public bool UsePasswordKey { get; set; } = false;

    [IgnoreDataMember]
    public string Password { get; set; }
    [IgnoreDataMember]
    public string PasswordHash { get; set; }

    public string GetSecretKeyPassword()
    {
        if (UsePasswordKey)
        {
            if (_passwordKey == null)
            {
                _passwordKey = FennedorKeyManagement.GetPasswordKey(Username, Password);
            }
            return _passwordKey;
        }
        else
        {
            return Password;
        }
    }

    /// <summary>
    /// Returns the SecretKeyRing of the sender. Returns null if no SecretKeyRing is included in the account.
    /// </summary>
    public PgpSecretKeyRing GetSecretKey()
    {
        if (EncryptedKey == null)
        {
            return null;
        }
        
        return PgpUtils.LoadSecretKeyFromString(EncryptedKey);
    }

    public void SetSecretKey(PgpSecretKeyRing key, bool usePasswordKey)
    {
        if (key == null)
        {
            EncryptedKey = null;
        }
        else
        {
            EncryptedKey = PgpUtils.SaveSecretKeyToString(key);
        }
        // Set even when key is null, so clearing the key also resets which passphrase mode
        // applies.
        UsePasswordKey = usePasswordKey;
    }

    public async Task<PgpPrivateKey> GetPrivateKey(string keyId)
    {
        // Parsing the key ring and unlocking the key both run on the thread pool.
        return await Task.Run(() =>
        {
            var keyRing = GetSecretKey();
            if (keyRing != null)
            {
                foreach(PgpSecretKey key in keyRing.GetSecretKeys())
                {
                    // Key IDs are compared in their KeyIdToString form, so keyId must use that
                    // same format. The first matching subkey is used, and no match yields null.
                    if (keyId == PgpUtils.KeyIdToString(key.KeyId))
                    {
                        var passphrase = GetSecretKeyPassword();
                        return key.ExtractPrivateKeyUtf8(passphrase.ToArray());
                    }
                }
            }
            return null;
        });
    }

    private string GetKeyId()
    {
        // Uses the ring's primary public key; an account without EncryptedKey yields null.
        var publicKey = GetSecretKey()?.GetPublicKey();
        if (publicKey == null)
        {
            return null;
        }
        return PgpUtils.KeyIdToString(publicKey.KeyId);
    }

    public override string ToString()
    {
        return Username;
    }
}
