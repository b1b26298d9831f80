/*
 * Stores domains in an OrmLite table that the constructor creates when absent, opening one
 * connection per call. Lists are ordered by Id so that paging through IListRequestContext is
 * stable, and a name lookup returns one matching domain or null.
 */
using System.Collections.Generic;
using ServiceStack.Data;
using ServiceStack.OrmLite;
using Solterix.Data.Pagination;

namespace GalbeRia.ServiceInterface.Domains;

public class DomainRepository : IDomainRepository
{
    private readonly IDbConnectionFactory _dbFactory;

    public DomainRepository(IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
        using var db = _dbFactory.OpenDbConnection();
        db.CreateTableIfNotExists<Domain>();
    }

    /// <inheritdoc />
    public Domain GetDomain(long id)
    {
        using var db = _dbFactory.OpenDbConnection();
        return db.SingleById<Domain>(id);
    }

    /// <inheritdoc />
    public Domain GetDomainByDomainName(string domainName)
    {
        using var db = _dbFactory.OpenDbConnection();
        // The database does the comparison; no case folding is done here.
        return db.Single(db.From<Domain>().Where("DomainName = {0}", domainName));
    }

    /// <inheritdoc />
    public List<Domain> GetDomains(IListRequestContext requestContext = null)
    {
        using var db = _dbFactory.OpenDbConnection();
        return db.Select(db.From<Domain>().OrderBy("Id").Paging(requestContext));
    }

    /// <inheritdoc />
    public List<Domain> GetDomainsByOrganizationId(long organizationId, IListRequestContext requestContext = null)
    {
        using var db = _dbFactory.OpenDbConnection();
        // Without a context, every domain of the organization is returned.
        return db.Select(db.From<Domain>().Where("OrganizationId = {0}", organizationId).OrderBy("Id").Paging(requestContext));
    }

    /// <inheritdoc />
    public void AddDomain(Domain domain)
    {
        using var db = _dbFactory.OpenDbConnection();
        // The new identity is written back onto the domain object.
        domain.Id = db.Insert(domain, selectIdentity: true);
    }

    /// <inheritdoc />
    public void UpdateDomain(Domain domain)
    {
        using var db = _dbFactory.OpenDbConnection();
        // Overwrites every column of the row that has the domain's Id.
        db.Update(domain);
    }

    /// <inheritdoc />
    public void DeleteDomain(long id)
    {
        using var db = _dbFactory.OpenDbConnection();
        db.DeleteById<Domain>(id);
    }

    /// <inheritdoc />
    public void DeleteByOrganizationId(long organizationId)
    {
        using var db = _dbFactory.OpenDbConnection();
        // Deletes all domains of the organization in one statement.
        db.Delete(db.From<Domain>().Where("OrganizationId = {0}", organizationId));
    }
}
