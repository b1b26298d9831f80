/*
 * Creates a user on the remote service for a username and returns the imported local Account. The
 * domain after '@' is looked up first, then its organization. A client for that organization
 * fetches the current master public key. The service creates the account with the password and
 * that key, and the returned user key goes to the importer.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using GalbeRia.ServiceInterface.ClientFactory;
using GalbeRia.ServiceInterface.Domains;
using GalbeRia.ServiceInterface.Organizations;
using Microsoft.Extensions.Logging;
using Solterix.Logging;
using Solterix.Pgp;

namespace GalbeRia.ServiceInterface.Accounts;

/// <summary>
/// Creates a user on the service in the organization that owns the username's domain, its key
/// protected by the organization's current master key, and imports it.
/// </summary>
public class AccountGenerator : IAccountGenerator
{
    private static readonly ILogger _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

    private readonly IDomainManager _domainManager;
    private readonly IOrganizationManager _organizationManager;
    private readonly IFennedorClientFactory _fennedorClientFactory;
    private readonly IAccountImporter _accountImporter;

    public AccountGenerator(IDomainManager domainManager, IOrganizationManager organizationManager, IFennedorClientFactory fennedorClientFactory, IAccountImporter accountImporter)
    {
        _domainManager = domainManager;
        _organizationManager = organizationManager;
        _fennedorClientFactory = fennedorClientFactory;
        _accountImporter = accountImporter;
    }

    /// <inheritdoc />
    public Account CreateFennedorAccount(string username, string password = null)
    {
        var domainName = username.Substring(username.IndexOf('@') + 1);
        var domain = _domainManager.GetDomainByDomainName(domainName)
                     ?? throw new Exception($"No organization found for domain {domainName}");
        // Both lookups throw with the same message, so a missing organization reports the same
        // text as an unknown domain.
        var organization = _organizationManager.GetOrganization(domain.OrganizationId)
                           ?? throw new Exception($"No organization found for domain {domainName}");

        // Without a password the account gets a random one: the gateway opens its key through the
        // master key.
        password ??= Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));

        _log.LogInformation("Create account {Username} in {Organization}", username, organization.Name);
        // The factory takes the local organization Id, while the service calls below take its
        // RefId.
        var client = _fennedorClientFactory.GetFennedorClientForOrganization(organization.Id);
        var masterKey = client.GetCurrentMasterPublicKey(organization.RefId);
        // The master key arrives as text and is parsed before its encryption key is passed to
        // account creation.
        var masterPublicKey = PgpUtils.GetEncryptionKey(PgpUtils.LoadPublicKeyFromString(masterKey.Key));
        var userKey = client.CreateOrganizationAccount(username, password, organization.RefId, masterPublicKey);

        // The Account returned is the one the importer builds from the created user key.
        return _accountImporter.ImportAccount(organization, userKey);
    }
}
