/*
 * Declares what an encryption recipient exposes and what a sender supplies: an optional secret key
 * ring and its password.
 */
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace Fennedor.Common
{
    public interface IFennedorRecipient
    {
        string Address { get; }
        PgpPublicKeyRing PublicKey { get; }
    }

    public interface IFennedorSender
    {
        PgpSecretKeyRing? GetSecretKey();
        string GetSecretKeyPassword();
    }
}
