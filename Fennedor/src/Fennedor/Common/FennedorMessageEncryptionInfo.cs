/*
 * Snapshot of a PGP message's recipient key ids and whether it also accepts a passphrase. Values
 * are copied once in FromPgpMessage and cannot be changed from outside.
 */
using Solterix.Pgp;

namespace Fennedor.Common;

public class FennedorMessageEncryptionInfo
{
    public List<string> EncryptionKeyIds { get; private set; }
    public bool HasPassphrase { get; private set; }
    
    public static FennedorMessageEncryptionInfo FromPgpMessage(PgpMessage message)
    {
        return new FennedorMessageEncryptionInfo
        {
            EncryptionKeyIds = message.EncryptionKeyIds.ToList(),
            HasPassphrase = message.HasPassphrase
        };
    }
}
