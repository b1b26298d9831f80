using System.Collections.Generic;
using Solterix.Data.Pagination;

namespace GalbeRia.ServiceInterface.Organizations;

/// <summary>
/// Persistence layer for organizations. The API key and the master key are written by separate
/// updates.
/// </summary>
public interface IOrganizationRepository
{
    /// <summary>
    /// Get organization by its id.
    /// </summary>
    /// <param name="id">Organization id.</param>
    /// <returns>A matching instance of <see cref="Organization"/> or <code>null</code>, if not found.</returns>
    Organization GetOrganization(long id);

    /// <summary>
    /// Get organization by its reference id.
    /// </summary>
    /// <param name="refId">Organization reference id.</param>
    /// <returns>A matching instance of <see cref="Organization"/> or <code>null</code>, if not found.</returns>
    Organization GetOrganizationByRefId(string refId);

    /// <summary>
    /// Get all organizations
    /// </summary>
    /// <param name="requestContext">Optional <see cref="IListRequestContext"/>.</param>
    /// <returns>A list of <see cref="Organization"/>.</returns>
    List<Organization> GetOrganizations(IListRequestContext requestContext = null);

    /// <summary>
    /// Add a new organization.
    /// </summary>
    /// <param name="organization"><see cref="Organization"/> to add.</param>
    void AddOrganization(Organization organization);
        
    /// <summary>
    /// Update the organization api key data.
    /// </summary>
    /// <param name="organization">Organization to update.</param>
    void UpdateOrganizationApiKey(Organization organization);
        
    /// <summary>
    /// Update the organization master key data.
    /// </summary>
    /// <param name="organization">Organization to update.</param>
    void UpdateOrganizationMasterKey(Organization organization);

    /// <summary>
    /// Delete organization by its id.
    /// </summary>
    /// <param name="id">Organization id.</param>
    void DeleteOrganization(long id);
}
