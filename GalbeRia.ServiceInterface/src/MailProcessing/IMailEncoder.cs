/*
 * Encodes a mail per transaction. Initialize takes the transaction id and optionally a one-time
 * encryption key or a flag allowing one to be generated. EncodeMail reads the input
 * asynchronously, and WriteTransportMessageToStream writes the result; the properties expose the
 * outcome.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace GalbeRia.ServiceInterface.MailProcessing;

public interface IMailEncoder : IDisposable
{
    public string TransportRecipientAddress { get; }
    public Stream FennedorMessageStream { get; }
    public bool HasGeneratedOneTimeEncryptionKey { get; }
    public string OneTimeEncryptionKey { get; }
    public MessageMetaData MessageData { get; }

    void Initialize(string transactionId, string oneTimeEncryptionKey = null, bool generateOtekIfRequired = false);
    Task EncodeMail(Stream inputStream);
    void WriteTransportMessageToStream(Stream stream);
}
