using System.Collections.Generic;
using Solterix.Data.Pagination;

namespace GalbeRia.ServiceInterface.Transactions;

/// <summary>
/// Persistence layer for transactions. Deletion here is by the numeric id, not the transaction id
/// string.
/// </summary>
public interface ITransactionRepository
{
    /// <summary>
    /// Get transaction by its id.
    /// </summary>
    /// <param name="id">Transaction id.</param>
    /// <returns>A matching instance of <see cref="Transaction"/> or <code>null</code>, if not found.</returns>
    Transaction GetTransaction(long id);

    /// <summary>
    /// Get transaction by its transaction id.
    /// </summary>
    /// <param name="transactionId">The transaction id.</param>
    /// <returns>A matching instance of <see cref="Transaction"/> or <code>null</code>, if not found.</returns>
    Transaction GetTransactionByTransactionId(string transactionId);

    /// <summary>
    /// Get all transactions.
    /// </summary>
    /// <param name="requestContext">Optional <see cref="IListRequestContext"/>.</param>
    /// <returns>A list of <see cref="Transaction"/>.</returns>
    List<Transaction> GetTransactions(IListRequestContext requestContext = null);

    /// <summary>
    /// Add a new transaction.
    /// </summary>
    /// <param name="transaction"><see cref="Transaction"/> to add.</param>
    void AddTransaction(Transaction transaction);

    /// <summary>
    /// Delete transaction.
    /// </summary>
    /// <param name="id">The transaction id.</param>
    void DeleteTransaction(long id);
}
