/*
 * Keeps each transaction as a repository row plus a folder on disk. CreateTransaction makes the
 * folder, then the row. DeleteTransaction removes the row and, on request, the folder. The
 * mail-file look-ups turn a transaction id into a path only when both the row and the file exist.
 * The folder is always found through GetTransactionPath, which picks the workspace path by
 * transaction type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalbeRia.ServiceInterface.Workspace;
using Solterix.Data.Pagination;

namespace GalbeRia.ServiceInterface.Transactions;

/// <summary>
/// A transaction's files are in the folder named by its id under the workspace's mail encryption
/// or decryption path, as its type says.
/// </summary>
public class TransactionManager : ITransactionManager
{
    public const string EncryptedMailFileName = "encrypted.eml";
    public const string DecryptedMailFileName = "decrypted.eml";

    private readonly ITransactionRepository _transactionRepository;
    private readonly IWorkspaceManager _workspaceManager;

    public TransactionManager(ITransactionRepository transactionRepository, IWorkspaceManager workspaceManager)
    {
        _transactionRepository = transactionRepository;
        _workspaceManager = workspaceManager;
    }

    /// <summary>
    /// The folder of a transaction's files.
    /// </summary>
    public string GetTransactionPath(Transaction transaction)
    {
        // Any type other than MailEncryption maps to the decryption path.
        var basePath = transaction.Type == TransactionType.MailEncryption ? _workspaceManager.MailEncryptionPath : _workspaceManager.MailDecryptionPath;
        return Path.Combine(basePath, transaction.TransactionId);
    }

    /// <inheritdoc />
    public Transaction GetTransaction(long id) => _transactionRepository.GetTransaction(id);

    /// <inheritdoc />
    public Transaction GetTransactionByTransactionId(string transactionId) => _transactionRepository.GetTransactionByTransactionId(transactionId);

    /// <inheritdoc />
    public List<Transaction> GetTransactions(IListRequestContext requestContext = null) => _transactionRepository.GetTransactions(requestContext);

    /// <inheritdoc />
    public Transaction CreateTransaction(TransactionType transactionType)
    {
        // Format "N" gives 32 hex digits without hyphens; the same string also serves as the
        // folder name.
        var transaction = new Transaction { TransactionId = Guid.NewGuid().ToString("N"), Type = transactionType };
        // The folder is made before the row is stored, so the mail encoder and decoder can write
        // into it as soon as the transaction can be found.
        Directory.CreateDirectory(GetTransactionPath(transaction));
        _transactionRepository.AddTransaction(transaction);
        return transaction;
    }

    /// <inheritdoc />
    public bool DeleteTransaction(string transactionId, bool cleanup = false)
    {
        var transaction = _transactionRepository.GetTransactionByTransactionId(transactionId);
        if (transaction == null)
        {
            return false;
        }

        // The row goes first; with cleanup false, the folder and its files stay on disk.
        _transactionRepository.DeleteTransaction(transaction.Id);

        var path = GetTransactionPath(transaction);
        if (cleanup && Directory.Exists(path))
        {
            Directory.Delete(path, true);
        }

        return true;
    }

    /// <inheritdoc />
    public string GetEncryptedMailFile(string transactionId) => GetMailFile(transactionId, EncryptedMailFileName);

    /// <inheritdoc />
    public string GetDecryptedMailFile(string transactionId) => GetMailFile(transactionId, DecryptedMailFileName);

    private string GetMailFile(string transactionId, string fileName)
    {
        var transaction = _transactionRepository.GetTransactionByTransactionId(transactionId);
        if (transaction == null)
        {
            return null;
        }

        var mailFile = Path.Combine(GetTransactionPath(transaction), fileName);
        // Returns null both for an unknown transaction and for a missing file, for example
        // decrypted.eml before decoding.
        return File.Exists(mailFile) ? mailFile : null;
    }
}
