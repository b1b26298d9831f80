/*
 * Copies the legacy LiteDB records into the SQLite repositories in one call, organizations first,
 * because accounts and domains point at their organization by LiteDB id and need the id that
 * organization gets on insert. MigrateToSqlite keeps a map from legacy id to new id. The
 * organization pass fills this map, and the account and domain passes read it. A record whose
 * organization is not in the map is logged and left out. Nothing is read back or compared, so each
 * call inserts a new row for every record it copies.
 */
using System.Collections.Generic;
using System.Reflection;
using LiteDB;
using Microsoft.Extensions.Logging;
using GalbeRia.ServiceInterface.Accounts;
using GalbeRia.ServiceInterface.Domains;
using GalbeRia.ServiceInterface.Organizations;
using Solterix.Logging;

namespace GalbeRia.ServiceInterface.LiteDB;

/// <summary>
/// Copies the organizations, accounts and domains of a legacy LiteDB file into the repositories;
/// accounts and domains get the new ids of their organizations.
/// </summary>
public class LiteDbMigrator
{
    private static readonly ILogger _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

    private readonly LiteDatabase _db;
    private readonly IOrganizationRepository _organizationRepository;
    private readonly IAccountRepository _accountRepository;
    private readonly IDomainRepository _domainRepository;

    public LiteDbMigrator(LiteDatabase db, IOrganizationRepository organizationRepository, IAccountRepository accountRepository, IDomainRepository domainRepository)
    {
        _db = db;
        _organizationRepository = organizationRepository;
        _accountRepository = accountRepository;
        _domainRepository = domainRepository;
    }

    public void MigrateToSqlite()
    {
        // Maps each legacy organization id to the id the repository gave it. For example, LiteDB
        // organization 3 inserted as row 17 gives 3 → 17, and an account with OrganizationId 3 is
        // then stored with 17.
        var organizationIds = new Dictionary<int, long>();

        foreach (var legacy in _db.GetCollection<Organization>().FindAll())
        {
            // Qualified because the unqualified name in this namespace is the legacy record type.
            var organization = new Organizations.Organization
            {
                RefId = legacy.RefId,
                Name = legacy.Name,
                ApiKey = legacy.ApiKey,
                ApiKeyUsername = legacy.ApiKeyUsername,
                MasterKey = legacy.MasterKey,
                MasterKeyFingerprint = legacy.MasterKeyFingerprint,
            };
            _organizationRepository.AddOrganization(organization);
            // Read after AddOrganization because the repository writes the new identity back into
            // organization.Id.
            organizationIds[legacy.Id] = organization.Id;
            _log.LogDebug("Migrated organization {Name}", legacy.Name);
        }

        foreach (var legacy in _db.GetCollection<Account>().FindAll())
        {
            if (!organizationIds.TryGetValue(legacy.OrganizationId, out var organizationId))
            {
                _log.LogWarning("Skip account {Username} of unknown organization {OrganizationId}", legacy.Username, legacy.OrganizationId);
                continue;
            }

            // Status is cast by its numeric value, so the legacy and new AccountStatus enums must
            // keep the same numbering. A null KeyIds list from the file becomes an empty one.
            _accountRepository.AddAccount(new Accounts.Account
            {
                OrganizationId = organizationId,
                Username = legacy.Username,
                Status = (Accounts.AccountStatus)legacy.Status,
                UserKey = legacy.UserKey,
                KeyIds = legacy.KeyIds ?? new List<string>(),
                ErrorMessage = legacy.ErrorMessage,
            });
        }

        foreach (var legacy in _db.GetCollection<Domain>().FindAll())
        {
            if (!organizationIds.TryGetValue(legacy.OrganizationId, out var organizationId))
            {
                _log.LogWarning("Skip domain {DomainName} of unknown organization {OrganizationId}", legacy.DomainName, legacy.OrganizationId);
                continue;
            }

            _domainRepository.AddDomain(new Domains.Domain { OrganizationId = organizationId, DomainName = legacy.DomainName });
        }
    }
}
