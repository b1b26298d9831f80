using Solterix.Pgp;

namespace Fennedor.Common;

public class FennedorMessageEncryptionInfo
{
    public List<string> EncryptionKeyIds { get; private set; }
    public bool HasPassprase { get; private set; }
    
    /// <summary>
    /// Copies the key IDs into a new list, so later changes to the message don't affect this
    /// object.
    /// </summary>
    public static FennedorMessageEncryptionInfo FormPgpMessage(PgpMessage message)
    {
        return new FennedorMessageEncryptionInfo
        {
            EncryptionKeyIds = message.EncryptionKeyIds.ToList(),
            HasPassprase = message.HasPassprase
        };
    }
}
