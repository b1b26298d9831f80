using System.Collections.Generic;
using ServiceStack.Auth;

namespace GalbeRia.ServiceInterface.ApiKeys;

/// <summary>
/// Manages ServiceStack API keys for a user.
/// </summary>
public interface IApiKeyManager
{
    /// <summary>
    /// Get a list of all <see cref="ApiKey"/>s for a user.
    /// </summary>
    /// <param name="userId">User id</param>
    /// <returns>A List of <see cref="ApiKey"/>s.</returns>
    List<ApiKey> GetApiKeys(string userId);
        
    /// <summary>
    /// Create an new <see cref="ApiKey"/>.
    /// </summary>
    /// <param name="userId">User id</param>
    /// <param name="notes">Note text</param>
    /// <param name="keyType">Key type: "secret" or "public". Default: "secret"</param>
    /// <param name="environment">Environment: "live", "test" or "sandbox". Default: "live"</param>
    /// <returns>The created <see cref="ApiKey"/>.</returns>
    ApiKey CreateApiKey(string userId, string notes, string keyType = "secret", string environment = "live");
        
    /// <summary>
    /// Delete an <see cref="ApiKey"/>.
    /// </summary>
    /// <param name="referenceId"><see cref="ApiKey"/> reference id.</param>
    void DeleteApiKey(string referenceId); 
}
