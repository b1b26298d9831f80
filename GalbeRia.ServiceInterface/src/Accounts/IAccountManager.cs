using System.Collections.Generic;
using Solterix.Data.Pagination;

namespace GalbeRia.ServiceInterface.Accounts;

/// <summary>
/// Service-level account operations. Callers such as the synchronizer go through this interface
/// rather than the repository.
/// </summary>
public interface IAccountManager
{
    /// <summary>
    /// Get account by its id.
    /// </summary>
    /// <param name="id">Account id.</param>
    /// <returns>A matching instance of <see cref="Account"/> or <code>null</code>, if not found.</returns>
    Account GetAccount(long id);

    /// <summary>
    /// Get account by its username.
    /// </summary>
    /// <param name="username">Username email address.</param>
    /// <returns>A matching instance of <see cref="Account"/> or <code>null</code>, if not found.</returns>
    Account GetAccountByUsername(string username);

    /// <summary>
    /// Looks up the account that owns a given key id. Unlike the other lookups, it has no
    /// documented not-found result.
    /// </summary>
    Account GetAccountByKeyId(string keyId);

    /// <summary>
    /// Get all account.
    /// </summary>
    /// <param name="requestContext">Optional <see cref="IListRequestContext"/>.</param>
    /// <returns>A list of <see cref="Account"/>.</returns>
    List<Account> GetAccounts(IListRequestContext requestContext = null);

    /// <summary>
    /// Get accounts by its organization id.
    /// </summary>
    /// <param name="organizationId">Organization id.</param>
    /// <param name="requestContext">Optional <see cref="IListRequestContext"/>.</param>
    /// <returns>A list of <see cref="Account"/>.</returns>
    List<Account> GetAccountsByOrganizationId(long organizationId, IListRequestContext requestContext = null);

    /// <summary>
    /// Add a new account.
    /// </summary>
    /// <param name="account"><see cref="Account"/> to add.</param>
    void AddAccount(Account account);

    /// <summary>
    /// Update the account status and the key data.
    /// </summary>
    /// <param name="id">Account id.</param>
    /// <param name="status">New account status.</param>
    /// <param name="userKeyPem">The user public key.</param>
    /// <param name="errorMessage">Error message for failed account.</param>
    /// <returns>The updated <see cref="Account"/>.</returns>
    Account UpdateKey(long id, AccountStatus status, string userKeyPem, string errorMessage);

    /// <summary>
    /// Delete account by its id.
    /// </summary>
    /// <param name="id">Account id.</param>
    void DeleteAccount(long id);

    /// <summary>
    /// Delete all account for organization.
    /// </summary>
    /// <param name="organizationId">Organization id.</param>
    void DeleteByOrganizationId(long organizationId);
}
