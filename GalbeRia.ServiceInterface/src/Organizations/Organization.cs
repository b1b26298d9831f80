using ServiceStack.DataAnnotations;

namespace GalbeRia.ServiceInterface.Organizations;

/// <summary>
/// An organization of the Fennedor service. MasterKey is the organization's master key ring,
/// kept under the local secret (App:EncryptionKey).
/// </summary>
public class Organization
{
    [AutoIncrement]
    public long Id { get; set; }

    /// <summary>
    /// The organization id on the Fennedor service.
    /// </summary>
    [Index]
    public string RefId { get; set; }

    public string Name { get; set; }
    public string ApiKey { get; set; }
    public string ApiKeyUsername { get; set; }
    public string MasterKey { get; set; }
    public string MasterKeyFingerprint { get; set; }
}
