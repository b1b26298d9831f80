using System.Collections.Generic;
using Solterix.Data.Pagination;

namespace GalbeRia.ServiceInterface.Organizations;

/// <summary>
/// Service-level organization operations. The API key and the master key are set through dedicated
/// methods.
/// </summary>
public interface IOrganizationManager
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
    /// Delete organization by its id.
    /// </summary>
    /// <param name="id">Organization id.</param>
    void DeleteOrganization(long id);

    /// <summary>
    /// Set or update the api key for an organization.
    /// </summary>
    /// <param name="organizationId">Organization id.</param>
    /// <param name="apiKey">The api key.</param>
    /// <param name="apiKeyUsername">The api key username.</param>
    /// <returns>The updated <see cref="Organization"/>.</returns>
    Organization SetApiKey(long organizationId, string apiKey, string apiKeyUsername);

    /// <summary>
    /// Se or update the master key and fingerprint for an organization.
    /// </summary>
    /// <param name="organizationId">Organization id.</param>
    /// <param name="fingerprint">The master key fingerprint.</param>
    /// <param name="masterKey">The master key.</param>
    /// <returns>The updated <see cref="Organization"/>.</returns>
    Organization SetMasterKey(long organizationId, string fingerprint, string masterKey);
}
