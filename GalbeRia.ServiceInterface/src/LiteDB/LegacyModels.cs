using System.Collections.Generic;

namespace GalbeRia.ServiceInterface.LiteDB;

// The records of the legacy LiteDB file, one collection per type (named after it). Each lines up
// with its SQLite model; the ids are LiteDB's own.

public class Organization
{
    public int Id { get; set; }
    public string RefId { get; set; }
    public string Name { get; set; }
    public string ApiKey { get; set; }
    public string ApiKeyUsername { get; set; }
    public string MasterKey { get; set; }
    public string MasterKeyFingerprint { get; set; }
}

public class Account
{
    public int Id { get; set; }
    public int OrganizationId { get; set; }
    public string Username { get; set; }
    public AccountStatus Status { get; set; }
    public string UserKey { get; set; }
    public List<string> KeyIds { get; set; } = new();
    public string ErrorMessage { get; set; }
}

public class Domain
{
    public int Id { get; set; }
    public int OrganizationId { get; set; }
    public string DomainName { get; set; }
}
