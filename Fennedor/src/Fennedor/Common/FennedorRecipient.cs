/*
 * Recipient address with an optional public key ring, which may be null. The address is trimmed
 * and lowercased, so equal mailboxes compare equal regardless of case. A null address throws.
 */
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace Fennedor.Common;

public class FennedorRecipient : IFennedorRecipient
{
    public string Address { get; }
    public PgpPublicKeyRing PublicKey { get; }

    public FennedorRecipient(string address, PgpPublicKeyRing publicKey = null)
    {
        Address = address.Trim().ToLower();
        PublicKey = publicKey;
    }

    public override string ToString()
    {
        return Address;
    }
}
