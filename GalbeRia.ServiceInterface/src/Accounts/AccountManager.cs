/*
 * Passes account storage through to the repository and adds two pieces of logic: finding an
 * account by one of its key ids, and writing a new key. UpdateKey derives KeyIds from the stored
 * key ring, which is what lets GetAccountByKeyId and the key provider find the account later;
 * status and key are saved as two separate column updates.
 */
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Solterix.Data.Pagination;
using Solterix.Pgp;

namespace GalbeRia.ServiceInterface.Accounts;

public class AccountManager : IAccountManager
{
    private readonly IAccountRepository _accountRepository;

    public AccountManager(IAccountRepository accountRepository)
    {
        _accountRepository = accountRepository;
    }

    /// <inheritdoc />
    public Account GetAccount(long id) => _accountRepository.GetAccount(id);

    /// <inheritdoc />
    public Account GetAccountByUsername(string username) => _accountRepository.GetAccountByUsername(username);

    /// <inheritdoc />
    public Account GetAccountByKeyId(string keyId)
    {
        // Loads every account (no paging context) and scans in memory; the first account whose
        // KeyIds contain the id wins, and the result is null if none does.
        return _accountRepository.GetAccounts().FirstOrDefault(x => x.KeyIds != null && x.KeyIds.Contains(keyId));
    }

    /// <inheritdoc />
    public List<Account> GetAccounts(IListRequestContext requestContext = null) => _accountRepository.GetAccounts(requestContext);

    /// <inheritdoc />
    public List<Account> GetAccountsByOrganizationId(long organizationId, IListRequestContext requestContext = null)
        => _accountRepository.GetAccountsByOrganizationId(organizationId, requestContext);

    /// <inheritdoc />
    public void AddAccount(Account account) => _accountRepository.AddAccount(account);

    /// <inheritdoc />
    public Account UpdateKey(long id, AccountStatus status, string userKeyPem, string errorMessage)
    {
        var account = _accountRepository.GetAccount(id);
        if (account == null)
        {
            // An unknown id changes nothing and returns null, which callers such as the importer
            // pass on.
            return null;
        }

        account.Status = status;
        account.ErrorMessage = errorMessage;
        account.UserKey = userKeyPem;
        // The key ids are those of the stored secret key ring, as GetAccountByKeyId looks them up.
        account.KeyIds = userKeyPem == null
            ? new List<string>()
            : PgpUtils.LoadSecretKeyFromString(userKeyPem).GetSecretKeys().Cast<PgpSecretKey>().Select(x => PgpUtils.KeyIdToString(x.KeyId)).ToList();

        // Status with error message first, then key with key ids, each written as its own update
        // of only those columns.
        _accountRepository.UpdateAccountStatus(account);
        _accountRepository.UpdateAccountKey(account);
        return account;
    }

    /// <inheritdoc />
    public void DeleteAccount(long id) => _accountRepository.DeleteAccount(id);

    /// <inheritdoc />
    public void DeleteByOrganizationId(long organizationId) => _accountRepository.DeleteByOrganizationId(organizationId);
}
