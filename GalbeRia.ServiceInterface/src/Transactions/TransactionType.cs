/*
 * Transaction kinds, either mail encryption or decryption, with Unknown as the zero default.
 */
namespace GalbeRia.ServiceInterface.Transactions;

public enum TransactionType
{
    Unknown,
    MailEncryption,
    MailDecryption
}
