/*
 * Turns one incoming encrypted mail into plain text inside a transaction folder. Initialize must
 * come first: it checks that the transaction exists and fixes the folder as MailDecryptionPath
 * plus the transaction id. That is the same folder TransactionManager.GetTransactionPath gives a
 * decryption transaction. DecodeMail then saves the input as encrypted.eml, unwraps a transport
 * mail into a secure mail if needed, decrypts into decrypted.eml and records the signature result.
 * WriteDecryptedMessageToStream and SignatureStatus expose that result. Dispose removes the
 * transaction record together with its folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Fennedor.Client.Utils;
using Fennedor.Common;
using GalbeRia.ServiceInterface.KeyStore;
using GalbeRia.ServiceInterface.Transactions;
using GalbeRia.ServiceInterface.Workspace;
using GalbeRia.ServiceModel;
using Microsoft.Extensions.Logging;
using Solterix.Logging;

namespace GalbeRia.ServiceInterface.MailProcessing;

/// <summary>
/// Decrypts a transport mail or a secure mail into the transaction's folder under the workspace's
/// mail decryption path.
/// </summary>
public class MailDecoder : IMailDecoder
{
    private static readonly ILogger _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

    public const string SecureMailFileName = "fennedor.securemail";

    private readonly IKeyProvider _keyProvider;
    private readonly ITransactionManager _transactionManager;
    private readonly IWorkspaceManager _workspaceManager;

    /// <summary>
    /// Set only by Initialize; while it is null, Dispose leaves the transaction alone.
    /// </summary>
    private string _transactionId;
    private string _path;
    private string _oneTimeEncryptionKey;

    public MailDecoder(IKeyProvider keyProvider, ITransactionManager transactionManager, IWorkspaceManager workspaceManager)
    {
        _keyProvider = keyProvider;
        _transactionManager = transactionManager;
        _workspaceManager = workspaceManager;
    }

    /// <inheritdoc />
    public SignatureStatus SignatureStatus { get; private set; }

    /// <inheritdoc />
    public void Initialize(string transactionId, string oneTimeEncryptionKey)
    {
        if (_transactionManager.GetTransactionByTransactionId(transactionId) == null)
        {
            throw new Exception($"Transaction {transactionId} not found.");
        }

        _transactionId = transactionId;
        _path = Path.Combine(_workspaceManager.MailDecryptionPath, transactionId);
        _oneTimeEncryptionKey = oneTimeEncryptionKey;
    }

    /// <inheritdoc />
    public async Task DecodeMail(Stream inputStream)
    {
        var encryptedFileName = FileName(TransactionManager.EncryptedMailFileName);
        // File.Create needs the folder to exist already; CreateTransaction is what makes it.
        using (var encryptedFile = File.Create(encryptedFileName))
        {
            await inputStream.CopyToAsync(encryptedFile);
        }

        // A secure mail is decrypted as it was received; only a transport mail is first unwrapped
        // into a separate fennedor.securemail.
        var secureMailFileName = encryptedFileName;
        var format = DetectFileFormat.DetectFormat(encryptedFileName);
        if (format == FileFormat.FennedorTransportMail)
        {
            secureMailFileName = FileName(SecureMailFileName);
            new SecureMailExtractor(encryptedFileName).WriteTo(secureMailFileName);
        }
        else if (format != FileFormat.FennedorSecureMail)
        {
            throw new Exception("The mail is neither a Fennedor transport mail nor a secure mail.");
        }

        _log.LogDebug("Decode {Format} of transaction {TransactionId}", format, _transactionId);
        var verifier = await FennedorDecoder.DecryptFileAsync(secureMailFileName, FileName(TransactionManager.DecryptedMailFileName), _keyProvider, _oneTimeEncryptionKey);
        // A null verifier means the mail carried no signature; otherwise the verifier's result
        // picks Valid or Invalid. Until DecodeMail reaches this line, the property keeps its
        // default, Unknown.
        SignatureStatus = verifier == null ? SignatureStatus.NotSigned : verifier.SignatureValid ? SignatureStatus.Valid : SignatureStatus.Invalid;
    }

    /// <inheritdoc />
    public void WriteDecryptedMessageToStream(Stream stream)
    {
        using var decryptedFile = File.OpenRead(FileName(TransactionManager.DecryptedMailFileName));
        decryptedFile.CopyTo(stream);
    }

    public void Dispose()
    {
        if (_transactionId != null)
        {
            // Passing true also deletes the folder, so the files on disk go with the record.
            _transactionManager.DeleteTransaction(_transactionId, true);
        }
    }

    private string FileName(string name) => Path.Combine(_path, name);
}
