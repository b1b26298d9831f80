/*
 * Wraps an encrypted secure mail, its envelope and its signature file into a MIME message that
 * DetectFileFormat recognizes by its header and SecureMailExtractor can unpack. The recipient
 * address is formed from the sender key ID, and each file becomes a base64
 * application/octet-stream attachment under a fixed name, whatever the source file is called.
 */
namespace Fennedor.Client.Transport;

using MimeKit;

public class TransportMessageBuilder
{
    public static MimeMessage Build(string senderAddress, string senderKeyId, string subject, string secureMailFileName, string envelopeFileName, string signatureFileName)
    {
        var message = new MimeMessage();
        // MailboxAddress.Parse throws on a malformed address, so an invalid sender or key ID fails
        // before any file is opened.
        message.From.Add(MailboxAddress.Parse(senderAddress));
        message.To.Add(MailboxAddress.Parse(senderKeyId + "@smtp.securemail.example"));
        message.Subject = subject;
        // DetectFileFormat knows a transport mail by this header.
        message.Headers.Add("X-Fennedor-TransportMail", "1.0");

        var body = new BodyBuilder {
            TextBody = "This is a FENNEDOR transport message: https://www.securemail.example"
        };
        
        // Attachment names are fixed because SecureMailExtractor looks the secure mail up by
        // "fennedor.securemail".
        body.Attachments.Add(CreateAttachment(secureMailFileName, "fennedor.securemail"));
        body.Attachments.Add(CreateAttachment(envelopeFileName, "fennedor.envelope"));
        body.Attachments.Add(CreateAttachment(signatureFileName, "fennedor.signature"));

        message.Body = body.ToMessageBody();

        return message;
    }

    private static MimePart CreateAttachment(string fileName, string attachmentFileName)
    {
        return new MimePart("application", "octet-stream")
        {
            Content = new MimeContent(File.OpenRead(fileName)),
            ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
            ContentTransferEncoding = ContentEncoding.Base64,
            FileName = attachmentFileName
        };
    }
}
