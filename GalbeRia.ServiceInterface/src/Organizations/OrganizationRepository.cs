/*
 * Stores organizations in a table that OrmLite makes from the Organization class. The constructor
 * creates the table if it does not exist. Each method opens its own connection and closes it on
 * return, so no connection is shared between calls.
 */
using System.Collections.Generic;
using ServiceStack.Data;
using ServiceStack.OrmLite;
using Solterix.Data.Pagination;

namespace GalbeRia.ServiceInterface.Organizations;

public class OrganizationRepository : IOrganizationRepository
{
    private readonly IDbConnectionFactory _dbFactory;

    public OrganizationRepository(IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
        using var db = _dbFactory.OpenDbConnection();
        db.CreateTableIfNotExists<Organization>();
    }

    /// <inheritdoc />
    public Organization GetOrganization(long id)
    {
        using var db = _dbFactory.OpenDbConnection();
        return db.SingleById<Organization>(id);
    }

    /// <inheritdoc />
    public Organization GetOrganizationByRefId(string refId)
    {
        using var db = _dbFactory.OpenDbConnection();
        // Single gives null when no row matches. RefId is indexed but not unique, so when several
        // rows match, one of them is returned.
        return db.Single(db.From<Organization>().Where("RefId = {0}", refId));
    }

    /// <inheritdoc />
    public List<Organization> GetOrganizations(IListRequestContext requestContext = null)
    {
        using var db = _dbFactory.OpenDbConnection();
        // Ordered by Id so that pages stay in the same order across calls.
        return db.Select(db.From<Organization>().OrderBy("Id").Paging(requestContext));
    }

    /// <inheritdoc />
    public void AddOrganization(Organization organization)
    {
        using var db = _dbFactory.OpenDbConnection();
        // selectIdentity returns the new auto-increment id, which is written back so the caller
        // (for example LiteDbMigrator) can use it.
        organization.Id = db.Insert(organization, selectIdentity: true);
    }

    /// <inheritdoc />
    public void UpdateOrganizationApiKey(Organization organization)
    {
        using var db = _dbFactory.OpenDbConnection();
        // The row is matched by the object's Id; all other columns keep their stored values.
        db.UpdateOnlyFields(organization, new[] { nameof(Organization.ApiKey), nameof(Organization.ApiKeyUsername) });
    }

    /// <inheritdoc />
    public void UpdateOrganizationMasterKey(Organization organization)
    {
        using var db = _dbFactory.OpenDbConnection();
        db.UpdateOnlyFields(organization, new[] { nameof(Organization.MasterKey), nameof(Organization.MasterKeyFingerprint) });
    }

    /// <inheritdoc />
    public void DeleteOrganization(long id)
    {
        using var db = _dbFactory.OpenDbConnection();
        db.DeleteById<Organization>(id);
    }
}
