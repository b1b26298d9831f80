using ServiceStack.DataAnnotations;

namespace GalbeRia.ServiceInterface.Domains;

/// <summary>
/// A mail domain trusted by an organization.
/// </summary>
public class Domain
{
    [AutoIncrement]
    public long Id { get; set; }

    [Index]
    public long OrganizationId { get; set; }

    [Index]
    public string DomainName { get; set; }
}
