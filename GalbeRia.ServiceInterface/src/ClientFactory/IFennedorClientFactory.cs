using Fennedor.Client;
using GalbeRia.ServiceInterface.Organizations;

namespace GalbeRia.ServiceInterface.ClientFactory;

/// <summary>
/// Builds clients for the hosted encryption service. Each call returns a new instance.
/// </summary>
public interface IFennedorClientFactory
{
    /// <summary>
    /// Create a <see cref="FennedorClient"/>.
    /// </summary>
    /// <returns>A new instance of a <see cref="FennedorClient"/>.</returns>
    FennedorClient GetFennedorClient();
    
    /// <summary>
    /// Create a <see cref="FennedorClient"/> with a specific api key.
    /// </summary>
    /// <param name="apikey">Api key.</param>
    /// <returns>A new instance of a <see cref="FennedorClient"/>.</returns>
    FennedorClient GetFennedorClient(string apikey);

    /// <summary>
    /// Create a <see cref="FennedorClient"/> with the api key and username from an <see cref="Organization"/>.
    /// </summary>
    /// <param name="organizationId">Id from organization.</param>
    /// <returns>A new instance of a <see cref="FennedorClient"/>.</returns>
    FennedorClient GetFennedorClientForOrganization(long organizationId);
    
    /// <summary>
    /// Create a <see cref="FennedorClient"/> with the api key and username from any organization with an
    /// existing api key.
    /// </summary>
    /// <returns>A new instance of a <see cref="FennedorClient"/>.</returns>
    FennedorClient GetFennedorClientForAnyOrganization();
}
