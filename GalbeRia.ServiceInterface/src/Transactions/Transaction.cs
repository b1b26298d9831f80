using ServiceStack.DataAnnotations;

namespace GalbeRia.ServiceInterface.Transactions;

/// <summary>
/// A mail encryption or decryption; its files are in the folder named TransactionId under the
/// workspace path of its type.
/// </summary>
public class Transaction
{
    [AutoIncrement]
    public long Id { get; set; }

    [Index(true)]
    public string TransactionId { get; set; }

    public TransactionType Type { get; set; }
}
