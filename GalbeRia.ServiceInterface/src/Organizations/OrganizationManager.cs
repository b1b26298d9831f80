/*
 * Gives the rest of the service access to organizations. Most members hand straight to the
 * repository, while SetApiKey and SetMasterKey load the organization, change two fields and have
 * the repository write just those.
 */
using System.Collections.Generic;
using Solterix.Data.Pagination;

namespace GalbeRia.ServiceInterface.Organizations;

public class OrganizationManager : IOrganizationManager
{
    private readonly IOrganizationRepository _organizationRepository;

    public OrganizationManager(IOrganizationRepository organizationRepository)
    {
        _organizationRepository = organizationRepository;
    }

    /// <inheritdoc />
    public Organization GetOrganization(long id) => _organizationRepository.GetOrganization(id);

    /// <inheritdoc />
    public Organization GetOrganizationByRefId(string refId) => _organizationRepository.GetOrganizationByRefId(refId);

    /// <inheritdoc />
    public List<Organization> GetOrganizations(IListRequestContext requestContext = null) => _organizationRepository.GetOrganizations(requestContext);

    /// <inheritdoc />
    public void AddOrganization(Organization organization) => _organizationRepository.AddOrganization(organization);

    /// <inheritdoc />
    public void DeleteOrganization(long id) => _organizationRepository.DeleteOrganization(id);

    /// <inheritdoc />
    public Organization SetApiKey(long organizationId, string apiKey, string apiKeyUsername)
    {
        // An unknown id returns null and writes nothing; otherwise the returned object holds the
        // new values.
        var organization = _organizationRepository.GetOrganization(organizationId);
        if (organization == null)
        {
            return null;
        }

        organization.ApiKey = apiKey;
        organization.ApiKeyUsername = apiKeyUsername;
        // Only ApiKey and ApiKeyUsername are written, so any other field changed on this loaded
        // copy is not saved.
        _organizationRepository.UpdateOrganizationApiKey(organization);
        return organization;
    }

    /// <inheritdoc />
    public Organization SetMasterKey(long organizationId, string fingerprint, string masterKey)
    {
        var organization = _organizationRepository.GetOrganization(organizationId);
        if (organization == null)
        {
            return null;
        }

        // Both values are stored exactly as passed in; this method does not transform them.
        organization.MasterKeyFingerprint = fingerprint;
        organization.MasterKey = masterKey;
        _organizationRepository.UpdateOrganizationMasterKey(organization);
        return organization;
    }
}
