/*
 * Issues and revokes users' API keys through the auth repository's API key store. A new key's id
 * is 24 random bytes written as 48 lowercase hex characters; deleting only stamps a cancellation
 * date, and listing hides cancelled keys, so the records remain stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using ServiceStack.Auth;
using Solterix.Logging;

namespace GalbeRia.ServiceInterface.ApiKeys;

/// <summary>
/// The users' API keys in the auth repository. A key's id is the secret itself and its reference;
/// a deleted key is cancelled, so it no longer signs in.
/// </summary>
public class ApiKeyManager : IApiKeyManager
{
    private static readonly ILogger _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

    private readonly IManageApiKeys _apiKeys;

    public ApiKeyManager(IAuthRepository authRepository)
    {
        // The cast throws at construction when the auth repository does not implement
        // IManageApiKeys.
        _apiKeys = (IManageApiKeys)authRepository;
    }

    /// <inheritdoc />
    public List<ApiKey> GetApiKeys(string userId)
    {
        // Filters in memory, since the store still returns cancelled keys.
        return _apiKeys.GetUserApiKeys(userId).Where(k => k.CancelledDate == null).ToList();
    }

    /// <inheritdoc />
    public ApiKey CreateApiKey(string userId, string notes, string keyType = "secret", string environment = "live")
    {
        var apiKey = new ApiKey
        {
            Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
            UserAuthId = userId,
            Notes = notes,
            KeyType = keyType,
            Environment = environment,
            CreatedDate = DateTime.UtcNow,
        };
        _apiKeys.StoreAll(new[] { apiKey });
        _log.LogDebug("Created {KeyType} api key for user {UserId}", keyType, userId);
        return apiKey;
    }

    /// <inheritdoc />
    public void DeleteApiKey(string referenceId)
    {
        var apiKey = _apiKeys.GetApiKey(referenceId);
        // An unknown reference returns without error.
        if (apiKey == null) return;

        // The record is kept and marked with a cancellation date rather than removed.
        apiKey.CancelledDate = DateTime.UtcNow;
        _apiKeys.StoreAll(new[] { apiKey });
        _log.LogDebug("Deleted api key of user {UserId}", apiKey.UserAuthId);
    }
}
