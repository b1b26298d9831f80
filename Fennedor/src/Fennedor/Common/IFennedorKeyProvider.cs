/*
 * Declares asynchronous OpenPGP key lookups by key id, which may return null, and a one-time key
 * getter.
 */
using System.Threading.Tasks;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace Fennedor.Common
{
    public interface IFennedorKeyProvider
    {
        Task<PgpPrivateKey?> GetPrivateKey(string keyId);
        Task<PgpPublicKey?> GetPublicKey(string keyId);
        string GetOneTimeEncryptionKey();
    }
}
