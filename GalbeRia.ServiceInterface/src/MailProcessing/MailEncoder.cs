/*
 * Turns one plain MIME mail into the files and transport message the Fennedor service expects.
 * Initialize must come first: it checks the transaction and fixes the folder under
 * MailEncryptionPath. EncodeMail saves the input and looks up the sender's secret key and each
 * recipient's key. It then encrypts the secure mail, writes an envelope of the addresses plus a
 * transport signature over both, and builds the transport message from the three files. Its
 * results are left in the public properties and in _transportMessage for
 * WriteTransportMessageToStream. Dispose releases the message and the open secure-mail stream,
 * then deletes the transaction and its folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Fennedor.Client.Transport;
using Fennedor.Common;
using GalbeRia.ServiceInterface.KeyStore;
using GalbeRia.ServiceInterface.Transactions;
using GalbeRia.ServiceInterface.Workspace;
using Microsoft.Extensions.Logging;
using MimeKit;
using Solterix.Logging;
using PgpUtils = Solterix.Pgp.PgpUtils;

namespace GalbeRia.ServiceInterface.MailProcessing;

/// <summary>
/// Encrypts a MIME mail into the transaction's folder under the workspace's mail encryption path:
/// the plain mail, the secure mail, its envelope and the transport signature.
/// </summary>
public class MailEncoder : IMailEncoder
{
    private static readonly ILogger _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

    public const string SecureMailFileName = "fennedor.securemail";
    public const string EnvelopeFileName = "fennedor.envelope";
    public const string SignatureFileName = "fennedor.signature";

    private readonly IKeyProvider _keyProvider;
    private readonly ITransactionManager _transactionManager;
    private readonly IWorkspaceManager _workspaceManager;

    private string _transactionId;
    private string _path;
    /// <summary>
    /// Lets EncodeMail create a one-time key when none was passed in and some recipient has no
    /// public key.
    /// </summary>
    private bool _generateOtekIfRequired;
    private MimeMessage _transportMessage;

    public MailEncoder(IKeyProvider keyProvider, ITransactionManager transactionManager, IWorkspaceManager workspaceManager)
    {
        _keyProvider = keyProvider;
        _transactionManager = transactionManager;
        _workspaceManager = workspaceManager;
    }

    /// <inheritdoc />
    public string TransportRecipientAddress { get; private set; }

    /// <inheritdoc />
    public Stream FennedorMessageStream { get; private set; }

    /// <inheritdoc />
    public bool HasGeneratedOneTimeEncryptionKey { get; private set; }

    /// <inheritdoc />
    public string OneTimeEncryptionKey { get; private set; }

    /// <inheritdoc />
    public MessageMetaData MessageData { get; private set; }

    /// <inheritdoc />
    public void Initialize(string transactionId, string oneTimeEncryptionKey = null, bool generateOtekIfRequired = false)
    {
        if (_transactionManager.GetTransactionByTransactionId(transactionId) == null)
        {
            throw new Exception($"Transaction {transactionId} not found.");
        }

        _transactionId = transactionId;
        _path = Path.Combine(_workspaceManager.MailEncryptionPath, transactionId);
        OneTimeEncryptionKey = oneTimeEncryptionKey;
        _generateOtekIfRequired = generateOtekIfRequired;
    }

    /// <inheritdoc />
    public async Task EncodeMail(Stream inputStream)
    {
        // The plain input is saved under the decrypted-mail name, because in this direction it is
        // the unencrypted mail.
        var mailFileName = FileName(TransactionManager.DecryptedMailFileName);
        using (var mailFile = File.Create(mailFileName))
        {
            await inputStream.CopyToAsync(mailFile);
        }

        using var message = await MimeMessage.LoadAsync(mailFileName);
        // Only the first From mailbox is used; a mail without one fails here, before any key
        // look-up.
        var from = message.From.Mailboxes.FirstOrDefault() ?? throw new Exception("The mail has no sender.");
        var sender = _keyProvider.GetFennedorSender(from.Address);
        // A missing sender and a sender without a secret key both end the encoding. The sender is
        // passed to the encryption and to the transport signature, and its secret key supplies the
        // key id used below.
        if (sender?.GetSecretKey() == null)
        {
            throw new Exception($"No key found for sender {from.Address}.");
        }

        var recipients = new List<IFennedorRecipient>();
        // Order is To, then Cc, then Bcc, and duplicates are not removed, so an address listed
        // twice is looked up and listed twice.
        foreach (var mailbox in message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes))
        {
            recipients.Add(await _keyProvider.GetFennedorRecipientAsync(mailbox.Address));
        }

        // A key is made only if all three hold: none was given, generation is allowed, and at
        // least one recipient lacks a public key. Sixteen random bytes become 32 upper-case hex
        // characters; for example, bytes 0x0A 0xFF … give "0AFF…".
        if (OneTimeEncryptionKey == null && _generateOtekIfRequired && recipients.Any(x => x.PublicKey == null))
        {
            OneTimeEncryptionKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            HasGeneratedOneTimeEncryptionKey = true;
        }

        _log.LogDebug("Encode mail {MessageId} of transaction {TransactionId} for {Count} recipients", message.MessageId, _transactionId, recipients.Count);
        await FennedorEncoder.EncryptFileAsync(mailFileName, FileName(SecureMailFileName), sender, recipients, OneTimeEncryptionKey);

        var envelope = new FennedorEnvelope { From = from };
        envelope.To.AddRange(message.To.Mailboxes);
        envelope.Cc.AddRange(message.Cc.Mailboxes);
        envelope.Bcc.AddRange(message.Bcc.Mailboxes);
        envelope.SaveToFile(FileName(EnvelopeFileName));
        // The signature covers the secure mail and the envelope as written above, so both files
        // must be complete before this call.
        new TransportSignatureGenerator(sender).CreateSignature(FileName(SecureMailFileName), FileName(EnvelopeFileName), FileName(SignatureFileName));

        var senderKeyId = PgpUtils.KeyIdToString(sender.GetSecretKey().GetPublicKey().KeyId);
        _transportMessage = TransportMessageBuilder.Build(from.Address, senderKeyId, message.Subject, FileName(SecureMailFileName), FileName(EnvelopeFileName), FileName(SignatureFileName));
        // The transport recipient is taken from the built message, not from the original mail's
        // recipients.
        TransportRecipientAddress = _transportMessage.To.Mailboxes.First().Address;
        // Left open for the caller and closed in Dispose.
        FennedorMessageStream = File.OpenRead(FileName(SecureMailFileName));
        MessageData = new MessageMetaData
        {
            MessageId = message.MessageId,
            Subject = message.Subject,
            Sender = from.Address,
            Recipients = recipients.Select(x => x.Address).ToList()
        };
    }

    /// <inheritdoc />
    public void WriteTransportMessageToStream(Stream stream)
    {
        _transportMessage.WriteTo(stream);
    }

    public void Dispose()
    {
        _transportMessage?.Dispose();
        // Closed before the folder is deleted, so no handle on the secure mail stays open during
        // the deletion.
        FennedorMessageStream?.Dispose();
        if (_transactionId != null)
        {
            _transactionManager.DeleteTransaction(_transactionId, true);
        }
    }

    private string FileName(string name) => Path.Combine(_path, name);
}
