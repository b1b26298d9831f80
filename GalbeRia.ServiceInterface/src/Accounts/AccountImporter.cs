/*
 * Turns an organization member's key into a stored account. It finds or creates the account by the
 * key's user id, re-encrypts the secret key ring from its password key under the local secret
 * using the organization's master key, and saves the result. Any failure in that step is kept on
 * the account as KeyFailure with the exception message instead of propagating.
 */
using System;
using System.Reflection;
using Fennedor.Client;
using GalbeRia.ServiceInterface.KeyStore;
using Microsoft.Extensions.Logging;
using Solterix.Logging;
using Solterix.Pgp;
using Organization = GalbeRia.ServiceInterface.Organizations.Organization;

namespace GalbeRia.ServiceInterface.Accounts;

/// <summary>
/// Stores a user key as the account of its user in the organization, moved from the password key
/// (encrypted to the organization's master key) to the local secret.
/// </summary>
public class AccountImporter : IAccountImporter
{
    private static readonly ILogger _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

    private readonly IAccountManager _accountManager;
    private readonly IPrivateKeyReEncrypt _privateKeyReEncrypt;

    public AccountImporter(IAccountManager accountManager, IPrivateKeyReEncrypt privateKeyReEncrypt)
    {
        _accountManager = accountManager;
        _privateKeyReEncrypt = privateKeyReEncrypt;
    }

    /// <inheritdoc />
    public Account ImportAccount(Organization organization, Keys userKey)
    {
        // Looked up by user id only; a new account is inserted first so that UpdateKey below has
        // an Id to write to.
        var account = _accountManager.GetAccountByUsername(userKey.UserId);
        if (account == null)
        {
            _log.LogInformation("Add account {UserId} to {Organization}", userKey.UserId, organization.Name);
            account = new Account { OrganizationId = organization.Id, Username = userKey.UserId, Status = AccountStatus.Unknown };
            _accountManager.AddAccount(account);
        }

        try
        {
            var masterKey = PgpUtils.LoadSecretKeyFromString(organization.MasterKey);
            // A key without a password key passes null as the password key.
            var userKeyPem = _privateKeyReEncrypt.ReEncryptKey(userKey.PgpSecretKey, userKey.PasswordKey?.EncryptedPasswordKey, masterKey);
            return _accountManager.UpdateKey(account.Id, AccountStatus.OK, userKeyPem, null);
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "Unable to re-encrypt the key of {UserId}. {Message}", userKey.UserId, e.Message);
            // A null key also empties KeyIds, so the account no longer answers key-id lookups; the
            // result is null if the account is gone by now.
            return _accountManager.UpdateKey(account.Id, AccountStatus.KeyFailure, null, e.Message);
        }
    }
}
