using Org.BouncyCastle.Bcpg.OpenPgp;

namespace Solterix.Pgp
{
    /// <summary>
    /// Provider of key material for use with PGP operations.
    /// </summary>
    public interface IKeyProvider
    {
        /// <summary>
        /// Returns the public key with the specified key id.
        /// </summary>
        /// <param name="keyId">Identifier of public key.</param>
        /// <returns>Public key identified by using the key id.</returns>
        PgpPublicKey GetPublicKey(long keyId);

        /// <summary>
        /// Returns the private key with the specified key id.
        /// </summary>
        /// <param name="keyId">Identifier of private key.</param>
        /// <returns>Private key identified by using the key id.</returns>
        PgpPrivateKey GetPrivateKey(long keyId);
    }
}
