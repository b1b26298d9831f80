/*
 * Keeps accounts in an OrmLite table that the constructor creates when absent, opening a fresh
 * connection for each call and closing it on return. Lists are ordered by Id so that paging
 * through IListRequestContext gives stable pages, and each update touches only the columns it
 * names.
 */
using System.Collections.Generic;
using ServiceStack.Data;
using ServiceStack.OrmLite;
using Solterix.Data.Pagination;

namespace GalbeRia.ServiceInterface.Accounts;

public class AccountRepository : IAccountRepository
{
    private readonly IDbConnectionFactory _dbFactory;

    public AccountRepository(IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
        using var db = _dbFactory.OpenDbConnection();
        db.CreateTableIfNotExists<Account>();
    }

    /// <inheritdoc />
    public Account GetAccount(long id)
    {
        using var db = _dbFactory.OpenDbConnection();
        return db.SingleById<Account>(id);
    }

    /// <inheritdoc />
    public Account GetAccountByUsername(string username)
    {
        using var db = _dbFactory.OpenDbConnection();
        // Single yields one matching row, or null when none matches.
        return db.Single(db.From<Account>().Where("Username = {0}", username));
    }

    /// <inheritdoc />
    public List<Account> GetAccounts(IListRequestContext requestContext = null)
    {
        using var db = _dbFactory.OpenDbConnection();
        // Without a context the whole table is returned; page 3 with 20 rows per page skips 40
        // rows and takes 20.
        return db.Select(db.From<Account>().OrderBy("Id").Paging(requestContext));
    }

    /// <inheritdoc />
    public List<Account> GetAccountsByOrganizationId(long organizationId, IListRequestContext requestContext = null)
    {
        using var db = _dbFactory.OpenDbConnection();
        return db.Select(db.From<Account>().Where("OrganizationId = {0}", organizationId).OrderBy("Id").Paging(requestContext));
    }

    /// <inheritdoc />
    public void AddAccount(Account account)
    {
        using var db = _dbFactory.OpenDbConnection();
        // Writes the generated identity back onto the object so callers can use account.Id right
        // away.
        account.Id = db.Insert(account, selectIdentity: true);
    }

    /// <inheritdoc />
    public void UpdateAccountStatus(Account account)
    {
        using var db = _dbFactory.OpenDbConnection();
        // Only these two columns are written, matched by the account's Id, so the key columns in
        // the row stay as they are.
        db.UpdateOnlyFields(account, new[] { nameof(Account.Status), nameof(Account.ErrorMessage) });
    }

    /// <inheritdoc />
    public void UpdateAccountKey(Account account)
    {
        using var db = _dbFactory.OpenDbConnection();
        db.UpdateOnlyFields(account, new[] { nameof(Account.UserKey), nameof(Account.KeyIds) });
    }

    /// <inheritdoc />
    public void DeleteAccount(long id)
    {
        using var db = _dbFactory.OpenDbConnection();
        db.DeleteById<Account>(id);
    }

    /// <inheritdoc />
    public void DeleteByOrganizationId(long organizationId)
    {
        using var db = _dbFactory.OpenDbConnection();
        // Removes every account of the organization in one statement.
        db.Delete(db.From<Account>().Where("OrganizationId = {0}", organizationId));
    }
}
