/*
 * Caches public key rings in two shared in-memory maps, one keyed by lower-cased mail address and
 * one by key id. The maps are filled from rings added directly or fetched from the hosted service
 * on a miss. Lookups go through the client of whichever organization has an API key, which throws
 * when there is none. Only rings that are found get kept, so a miss is asked again on every call,
 * and a later ring for the same address or id replaces the earlier one.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GalbeRia.ServiceInterface.ClientFactory;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Solterix.Logging;
using Solterix.Pgp;

namespace GalbeRia.ServiceInterface.KeyStore;

/// <summary>
/// Public keys kept by address and by key id; a miss is looked up on the service with the client of
/// any organization, and a key found there is kept.
/// </summary>
public class PublicKeyStoreCache : IPublicKeyStore
{
    private static readonly ILogger _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

    private readonly IFennedorClientFactory _fennedorClientFactory;
    private readonly ConcurrentDictionary<string, PgpPublicKeyRing> _keysByAddress = new();
    private readonly ConcurrentDictionary<string, PgpPublicKeyRing> _keysByKeyId = new();

    public PublicKeyStoreCache(IFennedorClientFactory fennedorClientFactory)
    {
        _fennedorClientFactory = fennedorClientFactory;
    }

    /// <inheritdoc />
    public void AddPublicKey(string publicKeyRing)
    {
        AddPublicKey(PgpUtils.LoadPublicKeyFromString(publicKeyRing));
    }

    /// <inheritdoc />
    public void AddPublicKey(PgpPublicKeyRing publicKeyRing)
    {
        // User ids are "address" or "Name <address>".
        foreach (var userId in publicKeyRing.GetPublicKey().GetUserIds().OfType<string>())
        {
            // The address is the text after the last '<' with trailing '>' and spaces cut, or the
            // whole user id when there is no '<'; "Name <x>" gives "x".
            var start = userId.LastIndexOf('<');
            var address = start >= 0 ? userId.Substring(start + 1).TrimEnd('>', ' ') : userId;
            _keysByAddress[address.Trim().ToLower()] = publicKeyRing;
        }

        foreach (var publicKey in publicKeyRing.GetPublicKeys().Cast<PgpPublicKey>())
        {
            // Every key of the ring, subkeys included, maps to the whole ring.
            _keysByKeyId[PgpUtils.KeyIdToString(publicKey.KeyId)] = publicKeyRing;
        }
    }

    /// <inheritdoc />
    public async Task<PgpPublicKeyRing> GetPublicKeyForAddress(string address)
    {
        address = address.Trim().ToLower();
        if (_keysByAddress.TryGetValue(address, out var publicKeyRing))
        {
            return publicKeyRing;
        }

        _log.LogDebug("Look up public key for {Address}", address);
        publicKeyRing = await _fennedorClientFactory.GetFennedorClientForAnyOrganization().LookupByUserIdAsync(address);
        if (publicKeyRing != null)
        {
            AddPublicKey(publicKeyRing);
            // Also kept under the queried address, even when none of the ring's user ids produce
            // that address.
            _keysByAddress[address] = publicKeyRing;
        }
        return publicKeyRing;
    }

    /// <inheritdoc />
    public async Task<PgpPublicKeyRing> GetPublicKeyForKeyId(string keyId)
    {
        // Not normalized: the id must be in the form KeyIdToString produces.
        if (_keysByKeyId.TryGetValue(keyId, out var publicKeyRing))
        {
            return publicKeyRing;
        }

        _log.LogDebug("Look up public key for key id {KeyId}", keyId);
        publicKeyRing = await _fennedorClientFactory.GetFennedorClientForAnyOrganization().LookupByKeyIdAsync(keyId);
        if (publicKeyRing != null)
        {
            AddPublicKey(publicKeyRing);
        }
        return publicKeyRing;
    }
}
