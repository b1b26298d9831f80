/*
 * Asynchronously looks up a BouncyCastle OpenPGP secret key ring, either by key id or by address.
 */
using System.Threading.Tasks;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace GalbeRia.ServiceInterface.KeyStore;

public interface IPrivateKeyStore
{
    Task<PgpSecretKeyRing> GetPrivateKeyById(string keyId);
    Task<PgpSecretKeyRing> GetPrivateKeyByAddress(string address);
}
