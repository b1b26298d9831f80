namespace GalbeRia.ServiceModel;

/// <summary>
/// Signature check of a decrypted mail.
/// </summary>
public enum SignatureStatus
{
    Unknown,
    NotSigned,
    Valid,
    Invalid,
}
