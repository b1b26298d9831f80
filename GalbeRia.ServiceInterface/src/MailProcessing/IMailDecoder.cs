using System;
using System.IO;
using System.Threading.Tasks;
using GalbeRia.ServiceModel;

namespace GalbeRia.ServiceInterface.MailProcessing;

/// <summary>
/// Initialize must be called before DecodeMail. DecodeMail must finish before the decrypted message
/// is written out.
/// </summary>
public interface IMailDecoder : IDisposable
{
    /// <summary>
    /// Gets the signature status of a decoded message.
    /// </summary>
    public SignatureStatus SignatureStatus { get; }

    /// <summary>
    /// The one-time key must be the one the encoder produced for this transaction.
    /// </summary>
    void Initialize(string transactionId, string oneTimeEncryptionKey);
    Task DecodeMail(Stream inputStream);
    void WriteDecryptedMessageToStream(Stream stream);
}
