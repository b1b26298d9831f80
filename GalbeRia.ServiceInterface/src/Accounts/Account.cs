using System.Collections.Generic;
using ServiceStack.DataAnnotations;

namespace GalbeRia.ServiceInterface.Accounts;

/// <summary>
/// A user of an organization. UserKey is the user's secret key ring under the local secret
/// (App:EncryptionKey); KeyIds are the ids of its keys.
/// </summary>
public class Account
{
    [AutoIncrement]
    public long Id { get; set; }

    [Index]
    public long OrganizationId { get; set; }

    [Index]
    public string Username { get; set; }

    public AccountStatus Status { get; set; }
    public string UserKey { get; set; }
    public List<string> KeyIds { get; set; } = new();
    public string ErrorMessage { get; set; }
}
