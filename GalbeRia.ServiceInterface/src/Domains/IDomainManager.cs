using System.Collections.Generic;
using Solterix.Data.Pagination;

namespace GalbeRia.ServiceInterface.Domains;

/// <summary>
/// Service-level domain operations for organizations.
/// </summary>
public interface IDomainManager
{
    /// <summary>
    /// Get domain by its id.
    /// </summary>
    /// <param name="id">Domain id.</param>
    /// <returns>A matching instance of <see cref="Domain"/> or <code>null</code>, if not found.</returns>
    Domain GetDomain(long id);

    /// <summary>
    /// Get domain by its <see cref="Domain.DomainName"/>.
    /// </summary>
    /// <param name="domainName">Domain name.</param>
    /// <returns>A matching instance of <see cref="Domain"/> or <code>null</code>, if not found.</returns>
    Domain GetDomainByDomainName(string domainName);

    /// <summary>
    /// Get all domains.
    /// </summary>
    /// <param name="requestContext">Optional <see cref="IListRequestContext"/>.</param>
    /// <returns>A list of <see cref="Domain"/>.</returns>
    List<Domain> GetDomains(IListRequestContext requestContext = null);

    /// <summary>
    /// Get domains by its organization id.
    /// </summary>
    /// <param name="organizationId">Organization id.</param>
    /// <param name="requestContext">Optional <see cref="IListRequestContext"/>.</param>
    /// <returns>A list of <see cref="Domain"/>.</returns>
    List<Domain> GetDomainsByOrganizationId(long organizationId, IListRequestContext requestContext = null);

    /// <summary>
    /// Add a new domain.
    /// </summary>
    /// <param name="domain"><see cref="Domain"/> to add.</param>
    void AddDomain(Domain domain);

    /// <summary>
    /// Update a domain.
    /// </summary>
    /// <param name="domain">Domain to update.</param>
    void UpdateDomain(Domain domain);

    /// <summary>
    /// Delete domain by its id.
    /// </summary>
    /// <param name="id">Domain id.</param>
    void DeleteDomain(long id);
        
    /// <summary>
    /// Delete all domains for organization.
    /// </summary>
    /// <param name="organizationId">Organization id.</param>
    void DeleteByOrganizationId(long organizationId);
}
