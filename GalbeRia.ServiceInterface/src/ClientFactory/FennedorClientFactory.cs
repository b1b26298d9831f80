/*
 * Builds clients for the hosted service at one endpoint read from App:FennedorApiEndpoint, with a
 * built-in default when that setting is unset. A client can be anonymous, use a bare API key, or
 * sign in as an organization with its API key username and key. The organization variants look the
 * organization up through the organization manager and throw when none fits, and every call
 * constructs a new client.
 */
using System;
using System.Linq;
using System.Reflection;
using Fennedor.Client;
using GalbeRia.ServiceInterface.Organizations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Solterix.Client.Base;
using Solterix.Logging;

namespace GalbeRia.ServiceInterface.ClientFactory;

/// <summary>
/// Clients for the endpoint App:FennedorApiEndpoint; an organization's client signs in with its API key.
/// </summary>
public class FennedorClientFactory : IFennedorClientFactory
{
    private static readonly ILogger _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

    private readonly IOrganizationManager _organizationManager;
    private readonly string _endpoint;

    public FennedorClientFactory(IConfiguration configuration, IOrganizationManager organizationManager)
    {
        _organizationManager = organizationManager;
        _endpoint = configuration.GetValue<string>("App:FennedorApiEndpoint", "https://api.encryption-service.example");
        _log.LogDebug("Using Fennedor endpoint {Endpoint}", _endpoint);
    }

    /// <inheritdoc />
    public FennedorClient GetFennedorClient() => new FennedorClient(_endpoint);

    /// <inheritdoc />
    public FennedorClient GetFennedorClient(string apikey) => new FennedorClient(null, apikey, AuthSecretType.ApiKey, _endpoint);

    /// <inheritdoc />
    public FennedorClient GetFennedorClientForOrganization(long organizationId)
    {
        // Throws for an unknown id instead of returning null.
        var organization = _organizationManager.GetOrganization(organizationId)
                           ?? throw new Exception($"Organization {organizationId} not found");
        return GetFennedorClient(organization);
    }

    /// <inheritdoc />
    public FennedorClient GetFennedorClientForAnyOrganization()
    {
        // Takes the first organization, in the order the manager returns them, that has an API
        // key, loading the full list on each call; the public key cache uses this for its lookups.
        var organization = _organizationManager.GetOrganizations().FirstOrDefault(x => !string.IsNullOrEmpty(x.ApiKey))
                           ?? throw new Exception("No organization with an api key found");
        return GetFennedorClient(organization);
    }

    private FennedorClient GetFennedorClient(Organizations.Organization organization)
    {
        return new FennedorClient(organization.ApiKeyUsername, organization.ApiKey, AuthSecretType.ApiKey, _endpoint);
    }
}
