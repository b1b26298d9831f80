using System.Collections.Generic;
using Fennedor.Client;
using Solterix.Data.Pagination;

namespace GalbeRia.ServiceInterface.Accounts;

/// <summary>
/// Persistence layer for accounts. Status and key data are written by separate update methods.
/// </summary>
public interface IAccountRepository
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
    /// Update the account status.
    /// </summary>
    /// <param name="account">Account to update.</param>
    void UpdateAccountStatus(Account account);

    /// <summary>
    /// Update the account key data.
    /// </summary>
    /// <param name="account">Account to update.</param>
    void UpdateAccountKey(Account account);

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
