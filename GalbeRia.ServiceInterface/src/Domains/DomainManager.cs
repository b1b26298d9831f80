/*
 * Passes domain storage calls straight through to the domain repository without checks or changes
 * of its own; the synchronizer goes through this class to add and remove an organization's
 * domains.
 */
using System.Collections.Generic;
using Solterix.Data.Pagination;

namespace GalbeRia.ServiceInterface.Domains;

public class DomainManager : IDomainManager
{
    /// <summary>
    /// The only state; every method delegates to it, so paging, null results and name matching
    /// behave exactly as in DomainRepository.
    /// </summary>
    private readonly IDomainRepository _domainRepository;

    public DomainManager(IDomainRepository domainRepository)
    {
        _domainRepository = domainRepository;
    }

    /// <inheritdoc />
    public Domain GetDomain(long id) => _domainRepository.GetDomain(id);

    /// <inheritdoc />
    public Domain GetDomainByDomainName(string domainName) => _domainRepository.GetDomainByDomainName(domainName);

    /// <inheritdoc />
    public List<Domain> GetDomains(IListRequestContext requestContext = null) => _domainRepository.GetDomains(requestContext);

    /// <inheritdoc />
    public List<Domain> GetDomainsByOrganizationId(long organizationId, IListRequestContext requestContext = null)
        => _domainRepository.GetDomainsByOrganizationId(organizationId, requestContext);

    /// <inheritdoc />
    public void AddDomain(Domain domain) => _domainRepository.AddDomain(domain);

    /// <inheritdoc />
    public void UpdateDomain(Domain domain) => _domainRepository.UpdateDomain(domain);

    /// <inheritdoc />
    public void DeleteDomain(long id) => _domainRepository.DeleteDomain(id);

    /// <inheritdoc />
    public void DeleteByOrganizationId(long organizationId) => _domainRepository.DeleteByOrganizationId(organizationId);
}
