/*
 * Stores Transaction rows through OrmLite, opening and disposing a new connection inside each
 * method, so calls share no connection. The constructor creates the table when it is missing,
 * before any method can run against it.
 */
using System.Collections.Generic;
using ServiceStack.Data;
using ServiceStack.OrmLite;
using Solterix.Data.Pagination;

namespace GalbeRia.ServiceInterface.Transactions;

public class TransactionRepository : ITransactionRepository
{
    private readonly IDbConnectionFactory _dbFactory;

    public TransactionRepository(IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
        using var db = _dbFactory.OpenDbConnection();
        db.CreateTableIfNotExists<Transaction>();
    }

    /// <inheritdoc />
    public Transaction GetTransaction(long id)
    {
        using var db = _dbFactory.OpenDbConnection();
        // SingleById yields null when no row has this id, so callers must check the result.
        return db.SingleById<Transaction>(id);
    }

    /// <inheritdoc />
    public Transaction GetTransactionByTransactionId(string transactionId)
    {
        using var db = _dbFactory.OpenDbConnection();
        return db.Single(db.From<Transaction>().Where("TransactionId = {0}", transactionId));
    }

    /// <inheritdoc />
    public List<Transaction> GetTransactions(IListRequestContext requestContext = null)
    {
        using var db = _dbFactory.OpenDbConnection();
        // Ordering by Id gives the pages a fixed row order, so consecutive pages neither repeat
        // nor skip rows.
        return db.Select(db.From<Transaction>().OrderBy("Id").Paging(requestContext));
    }

    /// <inheritdoc />
    public void AddTransaction(Transaction transaction)
    {
        using var db = _dbFactory.OpenDbConnection();
        // With selectIdentity, Insert returns the generated key, and it is written back so the
        // caller's object carries its new Id.
        transaction.Id = db.Insert(transaction, selectIdentity: true);
    }

    /// <inheritdoc />
    public void DeleteTransaction(long id)
    {
        using var db = _dbFactory.OpenDbConnection();
        db.DeleteById<Transaction>(id);
    }
}
