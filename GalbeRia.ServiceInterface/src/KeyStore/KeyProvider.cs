/*
 * Answers key lookups for the encryption code. Private keys come from the stored accounts and are
 * unlocked with App:EncryptionKey, while public keys and recipients come from the public key
 * store, which can fetch from the service on a miss. Key ids are matched as strings in the form
 * PgpUtils.KeyIdToString produces, the same form UpdateKey stores in KeyIds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fennedor.Common;
using GalbeRia.ServiceInterface.Accounts;
using Microsoft.Extensions.Configuration;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Solterix.Pgp;

namespace GalbeRia.ServiceInterface.KeyStore;

/// <summary>
/// Private keys from the accounts (under the local secret App:EncryptionKey), public keys and
/// recipients from the public key store. There is no one-time key here.
/// </summary>
public class KeyProvider : IKeyProvider
{
    private readonly IAccountManager _accountManager;
    private readonly IPublicKeyStore _publicKeyStore;
    private readonly string _encryptionKey;

    public KeyProvider(IConfiguration configuration, IAccountManager accountManager, IPublicKeyStore publicKeyStore)
    {
        _accountManager = accountManager;
        _publicKeyStore = publicKeyStore;
        _encryptionKey = configuration.GetValue<string>("App:EncryptionKey") ?? "";
    }

    /// <inheritdoc />
    public Task<PgpPrivateKey> GetPrivateKey(string keyId)
    {
        var account = _accountManager.GetAccountByKeyId(keyId);
        if (account?.UserKey == null)
        {
            return Task.FromResult<PgpPrivateKey>(null);
        }

        // Picks the key in the ring whose id matches, so a subkey id yields that subkey; the
        // result is null when the ring lacks it.
        var secretKey = PgpUtils.LoadSecretKeyFromString(account.UserKey).GetSecretKeys().Cast<PgpSecretKey>()
            .FirstOrDefault(x => PgpUtils.KeyIdToString(x.KeyId) == keyId);
        return Task.FromResult(secretKey?.ExtractPrivateKeyUtf8(_encryptionKey.ToCharArray()));
    }

    /// <inheritdoc />
    public async Task<PgpPublicKey> GetPublicKey(string keyId)
    {
        var publicKeyRing = await _publicKeyStore.GetPublicKeyForKeyId(keyId);
        // Null when the store finds no ring or the ring lacks that key id.
        return publicKeyRing?.GetPublicKeys().Cast<PgpPublicKey>().FirstOrDefault(x => PgpUtils.KeyIdToString(x.KeyId) == keyId);
    }

    /// <inheritdoc />
    public string GetOneTimeEncryptionKey() => null;

    /// <inheritdoc />
    public IFennedorSender GetFennedorSender(string address)
    {
        // Trimmed and lower-cased before matching, so the sender is found only when the username
        // is stored in that form.
        var account = _accountManager.GetAccountByUsername(address.Trim().ToLower());
        return account?.UserKey == null ? null : new FennedorSender(account.UserKey, _encryptionKey);
    }

    /// <inheritdoc />
    public async Task<IFennedorRecipient> GetFennedorRecipientAsync(string address)
    {
        // The ring may be null when the store finds none; it is passed on as it is.
        return new FennedorRecipient(address, await _publicKeyStore.GetPublicKeyForAddress(address));
    }

    /// <inheritdoc />
    public bool HasPrivateKey(List<string> encryptionKeyIds)
    {
        // True for an empty list; each id triggers its own scan of all accounts.
        return encryptionKeyIds.All(keyId => _accountManager.GetAccountByKeyId(keyId)?.UserKey != null);
    }
}
