using System.Collections.Generic;
using Solterix.Data.Pagination;

namespace GalbeRia.ServiceInterface.Transactions;

/// <summary>
/// Service-level transactions tied to temporary mail files in the workspace.
/// </summary>
public interface ITransactionManager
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
    /// Create a new transaction for a mail with optional uploaded file.
    /// </summary>
    /// <param name="transactionType">The <see cref="TransactionType"/>.</param>
    /// <returns>The created <see cref="Transaction"/>.</returns>
    Transaction CreateTransaction(TransactionType transactionType);

    /// <summary>
    /// Delete transaction and optional cleanup file.
    /// </summary>
    /// <param name="transactionId">The transaction id.</param>
    /// <param name="cleanup">Delete the uploaded file.</param>
    /// <returns><code>true</code> if the transaction deleted.</returns>
    bool DeleteTransaction(string transactionId, bool cleanup = false);

    /// <summary>
    /// Get the path to the encrypted mail file.
    /// </summary>
    /// <param name="transactionId">The transaction id.</param>
    /// <returns>Full path to file if available otherwise <code>null</code>.</returns>
    string GetEncryptedMailFile(string transactionId);

    /// <summary>
    /// Get the path to the decrypted mail file.
    /// </summary>
    /// <param name="transactionId">The transaction id.</param>
    /// <returns>Full path to file if available otherwise <code>null</code>.</returns>
    string GetDecryptedMailFile(string transactionId);
}
