/*
 * Adds OpenPGP public key rings, given as a string or already parsed, and looks them up
 * asynchronously by address or key id.
 */
using System.Threading.Tasks;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace GalbeRia.ServiceInterface.KeyStore;

public interface IPublicKeyStore
{
    void AddPublicKey(string publicKeyRing);
    void AddPublicKey(PgpPublicKeyRing publicKeyRing);
    Task<PgpPublicKeyRing> GetPublicKeyForAddress(string address);
    Task<PgpPublicKeyRing> GetPublicKeyForKeyId(string keyId);
}
