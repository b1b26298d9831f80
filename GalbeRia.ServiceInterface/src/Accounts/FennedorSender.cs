using Org.BouncyCastle.Bcpg.OpenPgp;
using Fennedor.Common;
using Solterix.Pgp;

namespace GalbeRia.ServiceInterface.Accounts;

/// <summary>
/// Holds a user's secret key ring and its password for signing or decrypting on that user's behalf.
/// </summary>
public class FennedorSender : IFennedorSender
{
    private string _keyPassword;
    private PgpSecretKeyRing _pgpSecretKeyRing;

    /// <summary>
    /// Create an instance of <see cref="IFennedorSender"/> for a private key.
    /// </summary>
    /// <param name="userKeyPem">User private key in pem format.</param>
    /// <param name="keyPassword">Private key password</param>
    public FennedorSender(string userKeyPem, string keyPassword)
    {
        // The key is parsed once, here. A malformed key fails in the constructor, not at first
        // use.
        _pgpSecretKeyRing = PgpUtils.LoadSecretKeyFromString(userKeyPem);
        _keyPassword = keyPassword;
    }

    /// <inheritdoc />
    public PgpSecretKeyRing GetSecretKey()
    {
        return _pgpSecretKeyRing;
    }

    /// <inheritdoc />
    public string GetSecretKeyPassword()
    {
        // The password is returned exactly as it was stored. It is never checked against the key.
        return _keyPassword;
    }
}
