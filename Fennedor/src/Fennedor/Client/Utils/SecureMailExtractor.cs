/*
 * Pulls the secure mail back out of a transport mail built by TransportMessageBuilder. The message
 * is loaded from a stream or a file, the attachment whose disposition file name is
 * "fennedor.securemail" is found, and its base64 content is decoded into the output. Each
 * constructor sets one source; GetMimeMessage checks the stream first.
 */
namespace Fennedor.Client.Utils;

using System.Diagnostics.CodeAnalysis;
using MimeKit;
using MimeKit.Cryptography;

public class SecureMailExtractor
{
    private readonly string _transportMailFilename;
    private readonly Stream _transportMailStream;

    public SecureMailExtractor(string transportMailFilename)
    {
        _transportMailFilename = transportMailFilename;
    }

    public SecureMailExtractor(Stream transportMailStream)
    {
        _transportMailStream = transportMailStream;
    }

    public void WriteTo(string filename)
    {
        // File.Create truncates an existing file at this path before the extraction runs.
        using var outStream = File.Create(filename);
        WriteTo(outStream);
    }

    public void WriteTo(Stream stream)
    {
        var mimeMessage = GetMimeMessage();
        // The file-name comparison is exact and case-sensitive, and the first matching attachment
        // is used.
        var attachment = mimeMessage?.Attachments?.FirstOrDefault(a => a.ContentDisposition?.FileName == "fennedor.securemail");
        if (attachment == null)
        {
            // Also reached when the file source does not exist, because GetMimeMessage then
            // returns null.
            throw new Exception("No fennedor.securemail attachment found.");
        }

        if (attachment is MimePart mimePart)
        {
            // DecodeTo removes the base64 transfer encoding, so the stream receives the original
            // secure mail bytes.
            mimePart.Content.DecodeTo(stream);
        }
    }

    private MimeMessage GetMimeMessage()
    {
        if (_transportMailStream != null)
        {
            return MimeMessage.Load(_transportMailStream);
        }
        else if (_transportMailFilename != null && File.Exists(_transportMailFilename))
        {
            return MimeMessage.Load(_transportMailFilename);
        }
        return null;
    }
}
