/*
 * Runs the mail encoder and decoder from the shared fixture end to end over small MIME messages
 * built in memory. Encode creates a mail-encryption transaction, initializes the encoder with it
 * and an optional one-time key, then encodes; the caller owns the returned encoder and must
 * dispose it. Decode does the same with a decryption transaction, then compares the decrypted
 * bytes with the expected mail and requires a valid signature. Accounts created through the
 * fixture supply the keys, so deleting them changes which keys a later decode can use.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Fennedor.Client.Utils;
using Fennedor.Common;
using Fennedor.Common.Exceptions;
using GalbeRia.ServiceInterface.Accounts;
using GalbeRia.ServiceInterface.MailProcessing;
using GalbeRia.ServiceInterface.Transactions;
using GalbeRia.ServiceInterface.Workspace;
using GalbeRia.ServiceModel;
using MimeKit;
using Solterix.Pgp;
using Xunit;

namespace Security.Tests;

public class MailProcessingTests : IClassFixture<GalbeRiaFixture>
{
    /// <summary>
    /// Suffix appended to local parts: the at sign followed by the fixture's domain, so "bob" + D
    /// is bob at that domain.
    /// </summary>
    private const string D = "@" + GalbeRiaFixture.Domain;
    private readonly GalbeRiaFixture _f;

    public MailProcessingTests(GalbeRiaFixture fixture) => _f = fixture;

    /// <summary>
    /// Headers and body are joined with CRLF. more must end in CRLF because it is inserted just
    /// before Subject. The fixed Subject and Message-Id are what the first test expects back from
    /// MessageData.
    /// </summary>
    private static byte[] Mail(string from, string to, string more = "") => Encoding.UTF8.GetBytes(
        $"From: Sender <{from}>\r\nTo: {to}\r\n{more}Subject: Quarterly\r\nMessage-Id: <q1@gr.example>\r\n\r\nNumbers inside.\r\n");

    private string Transaction(TransactionType type) => _f.Get<ITransactionManager>().CreateTransaction(type).TransactionId;

    /// <summary>
    /// Initialize has to run before EncodeMail. Without a transactionId, a fresh mail-encryption
    /// transaction is created. The encoder is returned undisposed so its outputs can still be read,
    /// and disposing it is what removes the transaction.
    /// </summary>
    private async Task<IMailEncoder> Encode(byte[] mail, string otek = null, bool generate = false, string transactionId = null)
    {
        var encoder = _f.Get<IMailEncoder>();
        encoder.Initialize(transactionId ?? Transaction(TransactionType.MailEncryption), otek, generate);
        await encoder.EncodeMail(new MemoryStream(mail));
        return encoder;
    }

    /// <summary>
    /// Bytes always yields a non-null array, so a call that leaves expected null can pass only by
    /// throwing first. The tests use it that way for inputs that must be refused.
    /// </summary>
    private async Task Decode(byte[] input, string otek = null, byte[] expected = null)
    {
        using var decoder = _f.Get<IMailDecoder>();
        decoder.Initialize(Transaction(TransactionType.MailDecryption), otek);
        await decoder.DecodeMail(new MemoryStream(input));
        Assert.Equal(expected, Bytes(decoder.WriteDecryptedMessageToStream));
        Assert.Equal(SignatureStatus.Valid, decoder.SignatureStatus);
    }

    /// <summary>
    /// Captures whatever a write-to-stream method writes as a byte array for comparison.
    /// </summary>
    private static byte[] Bytes(Action<Stream> write)
    {
        using var stream = new MemoryStream();
        write(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Loads the account's armored secret key ring and formats the id of its encryption key, the
    /// same form GetMessageEncryptionInfo reports.
    /// </summary>
    private static string EncryptionKeyId(Account account) =>
        PgpUtils.KeyIdToString(PgpUtils.GetEncryptionKey(PgpUtils.LoadSecretKeyFromString(account.UserKey)).KeyId);

    [Fact]
    public async Task G12_G13_MailForMembers_TransportAndSecureMail_DecryptWithValidSignature()
    {
        var alice = _f.CreateAccount("alice" + D);
        var members = new[] { "bob", "carol", "dave" }.Select(x => _f.CreateAccount(x + D)).ToArray();
        // The From address is capitalized unlike the account name. The sender assertion below
        // expects that spelling kept, and the key list at the end still includes alice's key.
        var mail = Mail("Alice" + D, "bob" + D, $"Cc: carol{D}\r\nBcc: dave{D}\r\n");

        byte[] transport, secureMail;
        var transactions = _f.Get<ITransactionManager>();
        var transactionId = Transaction(TransactionType.MailEncryption);
        using (var encoder = await Encode(mail, generate: true, transactionId: transactionId))
        {
            Assert.Equal(mail, File.ReadAllBytes(transactions.GetDecryptedMailFile(transactionId)));
            // Every recipient has an account, so asking to generate a one-time key produces none.
            Assert.False(encoder.HasGeneratedOneTimeEncryptionKey);
            Assert.Null(encoder.OneTimeEncryptionKey);
            Assert.Equal(("q1@gr.example", "Quarterly", "Alice" + D), (encoder.MessageData.MessageId, encoder.MessageData.Subject, encoder.MessageData.Sender));
            // Recipients come in header order: To, then Cc, then Bcc.
            Assert.Equal(members.Select(x => x.Username), encoder.MessageData.Recipients);
            secureMail = Bytes(encoder.FennedorMessageStream.CopyTo);
            transport = Bytes(encoder.WriteTransportMessageToStream);
            var message = MimeMessage.Load(new MemoryStream(transport));
            // The transport address is built from the id of the sender's primary public key, not
            // its encryption subkey.
            var senderKeyId = PgpUtils.KeyIdToString(PgpUtils.LoadSecretKeyFromString(alice.UserKey).GetPublicKey().KeyId);
            Assert.Equal(senderKeyId + "@smtp.securemail.example", encoder.TransportRecipientAddress);
            Assert.Equal(encoder.TransportRecipientAddress, message.To.Mailboxes.Single().Address);

            // The signature covers the secure mail and the envelope, which names every recipient.
            byte[] Attachment(string name) => Bytes(s => message.Attachments.OfType<MimePart>().Single(a => a.FileName == name).Content.DecodeTo(s));
            var envelope = Encoding.UTF8.GetString(Attachment("fennedor.envelope"));
            Assert.Contains($"X-FENNEDOR-Cc: carol{D}", envelope);
            Assert.Contains($"X-FENNEDOR-Bcc: dave{D}", envelope);
            Assert.Equal(secureMail, Attachment("fennedor.securemail"));
            var keys = new InMemoryKeyProvider();
            keys.AddKey(PgpUtils.LoadSecretKeyFromString(alice.UserKey).GetPublicKey());
            // The verifier is fed the secure mail bytes followed by the envelope bytes, in that
            // order, matching what was signed.
            Assert.True(new PgpDetachedVerifier(keys).Verify(new MemoryStream(secureMail.Concat(Encoding.UTF8.GetBytes(envelope)).ToArray()),
                new MemoryStream(Attachment("fennedor.signature"))).SignatureIsValid);
        }
        // Disposing removes the transaction and its files.
        Assert.Null(transactions.GetTransactionByTransactionId(transactionId));
        Assert.False(Directory.Exists(Path.Combine(_f.Get<IWorkspaceManager>().MailEncryptionPath, transactionId)));

        // Encrypted to the sender and to every To, Cc and Bcc recipient.
        Assert.Equal(members.Append(alice).Select(EncryptionKeyId).OrderBy(x => x),
            FennedorDecoder.GetMessageEncryptionInfo(new MemoryStream(secureMail)).EncryptionKeyIds.OrderBy(x => x));
        Assert.Equal(FileFormat.FennedorTransportMail, DetectFileFormat.DetectFormat(new MemoryStream(transport)));

        // The transport message and the bare secure mail decode to the same original, while an
        // unencrypted mail is refused. Afterward no decryption folder remains, including the one
        // for the refused input.
        await Decode(transport, null, mail);
        await Decode(secureMail, null, mail);
        await Assert.ThrowsAnyAsync<Exception>(() => Decode(mail));
        Assert.Empty(Directory.GetDirectories(_f.Get<IWorkspaceManager>().MailDecryptionPath));
    }

    [Fact]
    public async Task KeylessRecipient_OneTimeKey_GeneratedOrGiven_AndRequiredToDecrypt()
    {
        var sender = _f.CreateAccount("otek" + D);
        var member = _f.CreateAccount("member" + D);
        var mail = Mail(sender.Username, "stranger@elsewhere.example", $"Cc: {member.Username}\r\n");

        // A sender without a key, or a keyless recipient without a one-time key, is refused.
        await Assert.ThrowsAnyAsync<Exception>(() => Encode(Mail("nokey" + D, member.Username)));
        // The stranger has no account, and neither a one-time key nor generation is requested.
        await Assert.ThrowsAnyAsync<Exception>(() => Encode(mail));

        byte[] generated, given;
        string otek;
        // With generate set and a keyless recipient, the encoder makes a one-time key and reports
        // it.
        using (var encoder = await Encode(mail, generate: true))
        {
            Assert.True(encoder.HasGeneratedOneTimeEncryptionKey);
            otek = encoder.OneTimeEncryptionKey;
            Assert.False(string.IsNullOrWhiteSpace(otek));
            generated = Bytes(encoder.WriteTransportMessageToStream);
        }
        // A given one-time key is used as is, even when generate is true.
        using (var encoder = await Encode(mail, "given-otek", true))
        {
            Assert.False(encoder.HasGeneratedOneTimeEncryptionKey);
            Assert.Equal("given-otek", encoder.OneTimeEncryptionKey);
            given = Bytes(encoder.FennedorMessageStream.CopyTo);
        }

        // The member reads it with its key; without the member's and the sender's keys only the one-time key does.
        await Decode(generated, null, mail);
        // With the sender and member accounts deleted, decoding without a one-time key raises
        // OtekRequiredException and a wrong one fails. The generated or given key still opens its
        // message.
        var accounts = _f.Get<IAccountManager>();
        accounts.DeleteAccount(sender.Id);
        accounts.DeleteAccount(member.Id);
        await Assert.ThrowsAsync<OtekRequiredException>(() => Decode(generated));
        await Assert.ThrowsAnyAsync<Exception>(() => Decode(generated, "wrong"));
        await Decode(generated, otek, mail);
        await Decode(given, "given-otek", mail);
    }
}
