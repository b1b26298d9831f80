/*
 * Keeps a map of per-user clients and creates new clients that carry shared device and client
 * metadata. It also acts as a key provider by asking each registered client in turn for a private
 * or public key. Sessions enter through CreateSession or AddSession, which subscribe the manager
 * to the client's AuthenticationRequired event; the manager re-raises that event to its own
 * subscribers with the client as sender, and RemoveSession unsubscribes again. A one-time
 * encryption key is obtained by raising OneTimeEncryptionKeyNeeded and reading back whatever a
 * handler put into the event args. Metadata properties are copied only when a client is created,
 * so later changes don't reach existing clients.
 */
namespace Fennedor.Client;

using System.Collections.Concurrent;
using Common;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Solterix.Client.Base;

public class FennedorSessionManager : IFennedorSessionManager, IFennedorKeyProvider
{
    /// <summary>
    /// Keys are lowercased usernames, so "Alice" and "alice" share one entry; every lookup
    /// lowercases too, so a null username throws NullReferenceException from ToLower.
    /// </summary>
    private readonly ConcurrentDictionary<string, FennedorClient> _sessions = new ();

    /// <summary>
    /// Created once at type initialization from the factory Logger holds at that moment; a factory
    /// assigned to Logger.Factory later does not reach this logger.
    /// </summary>
    private static readonly ILogger _log = Log.Logger.Factory.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()!.DeclaringType!);

    public string ClientType { get; set; }
    public string ClientVersion { get; set; }
    public bool IsTrustedDevice { get; set; }
    public string DeviceId { get; set; }
    public string DeviceName { get; set; }
    /// <summary>
    /// Returns a snapshot copy, so adding or removing sessions afterwards does not change a list
    /// that was already returned.
    /// </summary>
    public List<FennedorClient> Sessions => _sessions.Values.ToList();

    public string ApiUrl { get; set; } = "https://api.securemail.example";

    public FennedorSessionManager()
    {
        _log.LogTrace("SessionManager created");
    }

    public event EventHandler<AuthenticationRequiredEventArgs> AuthenticationRequired;
    private void OnAuthenticationRequired(object sender, AuthenticationRequiredEventArgs ea)
    {
        // The null-conditional invoke makes raising with no subscribers a no-op; the sender passed
        // through is the client that raised the event.
        AuthenticationRequired?.Invoke(sender, ea);
    }

    public event EventHandler<OneTimeEncryptionKeyNeededEventArgs> OneTimeEncryptionKeyNeeded;
    private void OnOneTimeEncryptionKeyNeeded(OneTimeEncryptionKeyNeededEventArgs ea)
    {
        OneTimeEncryptionKeyNeeded?.Invoke(this, ea);
    }

    /// <summary>
    /// Returns the private key for the decryption of a message.
    /// </summary>
    /// <param name="keyId">ID of the key</param>
    /// <returns>Private Key</returns>
    public async Task<PgpPrivateKey> GetPrivateKey(string keyId)
    {
        _log.LogTrace("GetPrivateKey ...");
        
        // The enumeration order of the dictionary is not guaranteed, and the first session that
        // returns a non-null key wins. A session that throws is logged and skipped so the search
        // goes on, and null comes back when no session has the key, including when there are no
        // sessions.
        foreach(var session in _sessions.Values)
        {
            try {
                var key = await session.GetPrivateKey(keyId);
                if (key != null)
                {
                    _log.LogDebug("PrivateKey found for id: {KeyId}", keyId);
                    return key;
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error while getting PrivateKey from session {Username}", session.Username);
            }
        }
        _log.LogDebug("PrivateKey not found for id: {KeyId}", keyId);
        return null;
    }

    /// <summary>
    /// Returns the public key for the signature verification of a message.
    /// </summary>
    /// <param name="keyId">ID of the key</param>
    /// <returns>Public Key</returns>
    public async Task<PgpPublicKey> GetPublicKey(string keyId)
    {
        _log.LogTrace("GetPublicKey ...");

        // Same search as GetPrivateKey: the first non-null result wins, failing sessions are
        // logged and skipped, and an empty map yields null.
        foreach(var session in _sessions.Values)
        {
            try {
                var key = await session.GetPublicKey(keyId);
                if (key != null)
                {
                    _log.LogDebug("PublicKey found for id: {KeyId}", keyId);
                    return key;
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error while getting PublicKey from session {Username}", session.Username);
            }
        }

        _log.LogDebug("PublicKey not found for id: {KeyId}", keyId);
        return null;
    }

    /// <summary>
    /// Returns a one time encryption key. This needs to be set outside of the client applications.
    /// </summary>
    /// <returns>Passphrase</returns>
    public string GetOneTimeEncryptionKey()
    {
        // Handlers run synchronously inside the raise, so by the next line any handler has had its
        // chance to fill in the key; with no handler the args come back as constructed.
        var ea = new OneTimeEncryptionKeyNeededEventArgs();
        OnOneTimeEncryptionKeyNeeded(ea);
        return ea.OneTimeEncryptionKey;
    }

    public FennedorClient GetFennedorClient()
    {
        // Built from the API URL alone and never added to the session map, so this client gets no
        // AuthenticationRequired forwarding.
        var client = new FennedorClient(ApiUrl);
        PopulateClientMetadata(client);
        return client;
    }

    public bool HasSession(string username)
    {
        return _sessions.ContainsKey(username.ToLower());
    }

    public FennedorClient CreateSession(string username)
    {
        _log.LogDebug("CreateSession found for user: {Username}", username);

        // The check runs before construction, so a duplicate name fails without building a client;
        // through HasSession the comparison ignores case.
        if (HasSession(username))
        {
            throw new Exception("Session for this username already exists.");
        }

        var client = new FennedorClient(username, ApiUrl);
        PopulateClientMetadata(client);
        AddSession(username, client);
        return client;
    }

    public FennedorClient CreateSession(string username, string authSecret, AuthSecretType authSecretType)
    {
        _log.LogDebug("CreateSession found for user: {Username} with api key", username);

        if (HasSession(username))
        {
            throw new Exception("Session for this username already exists.");
        }

        // Identical to the other overload except that the auth secret and its type go to the
        // client constructor.
        var client = new FennedorClient(username, authSecret, authSecretType, ApiUrl);
        PopulateClientMetadata(client);
        AddSession(username, client);
        return client;
    }

    private void PopulateClientMetadata(FennedorClient client)
    {
        client.ClientType = ClientType;
        client.ClientVersion = ClientVersion;
        client.IsTrustedDevice = IsTrustedDevice;
        client.DeviceId = DeviceId;
        client.DeviceName = DeviceName;
    }

    public bool AddSession(string username, FennedorClient client)
    {
        // The handler is attached only when the add succeeds, so each stored client is subscribed
        // once. When the lowercased name already exists, this returns false and leaves the client
        // unsubscribed.
        if (_sessions.TryAdd(username.ToLower(), client))
        {
            client.AuthenticationRequired += OnClientAuthenticationRequired;
            return true;
        }

        return false;
    }

    public FennedorClient GetSession(string username)
    {
        _log.LogTrace("GetSession for user: {Username}", username);

        if (_sessions.TryGetValue(username.ToLower(), out FennedorClient client))
        {
            _log.LogTrace("Session found for user: {Username}", username);
            return client;
        }

        _log.LogWarning("Session not found for user: {Username}", username);
        return null;
    }

    public bool RemoveSession(string username)
    {
        _log.LogTrace("RemoveSession for user: {Username}", username);

        if (_sessions.TryRemove(username.ToLower(), out FennedorClient client))
        {
            // Detaching means a removed client's authentication requests no longer reach this
            // manager's subscribers.
            client.AuthenticationRequired -= OnClientAuthenticationRequired;
            _log.LogDebug("Session removed for user: {Username}", username);
            return true;
        }

        _log.LogWarning("Session not found for user: {Username}", username);
        return false;
    }

    private void OnClientAuthenticationRequired(object sender, AuthenticationRequiredEventArgs ea)
    {
        // Passes the originating client on as sender so subscribers can tell which session needs
        // authentication.
        OnAuthenticationRequired(sender, ea);
    }
}
