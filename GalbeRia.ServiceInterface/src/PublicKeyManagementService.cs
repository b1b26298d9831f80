/*
 * Exposes the public key store over ServiceStack. Two Get handlers look up a key ring by address
 * or by key id and return it as a string, answering 404 when the store has none. The Post handler
 * adds a key, for signed-in users only.
 */
using System.Reflection;
using System.Threading.Tasks;
using Fennedor.Client;
using GalbeRia.ServiceInterface.KeyStore;
using Microsoft.Extensions.Logging;
using ServiceStack;
using Solterix.Logging;
using Solterix.Pgp;

namespace GalbeRia.ServiceInterface;

/// <summary>
/// Adds an armored public key to the key store.
/// </summary>
[Route("/publickeys", "POST")]
public class AddPublicKey : IReturnVoid, IPost
{
    public string Key { get; set; }
}

/// <summary>
/// The public key store over HTTP: look-ups by address and by key id, and adding a key when signed in.
/// </summary>
public class PublicKeyManagementService : Service
{
    private static readonly ILogger _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

    private readonly IPublicKeyStore _publicKeyStore;

    public PublicKeyManagementService(IPublicKeyStore publicKeyStore)
    {
        _publicKeyStore = publicKeyStore;
    }

    public async Task<GetPublicKeyResult> Get(GetPublicKeyByAddress request)
    {
        // A null from the store becomes an HTTP 404 thrown here, so callers never receive an empty
        // result.
        var publicKeyRing = await _publicKeyStore.GetPublicKeyForAddress(request.Address)
                            ?? throw HttpError.NotFound($"No public key for address {request.Address}");
        return new GetPublicKeyResult { Key = PgpUtils.SavePublicKeyToString(publicKeyRing) };
    }

    public async Task<GetPublicKeyResult> Get(GetPublicKeyById request)
    {
        var publicKeyRing = await _publicKeyStore.GetPublicKeyForKeyId(request.KeyId)
                            ?? throw HttpError.NotFound($"No public key for key id {request.KeyId}");
        return new GetPublicKeyResult { Key = PgpUtils.SavePublicKeyToString(publicKeyRing) };
    }

    /// <summary>
    /// Requests without authentication are turned away before the method runs, so GetSession below
    /// has a user.
    /// </summary>
    [Authenticate]
    public void Post(AddPublicKey request)
    {
        _publicKeyStore.AddPublicKey(request.Key);
        _log.LogDebug("Public key added by {UserName}", GetSession().UserName);
    }
}
