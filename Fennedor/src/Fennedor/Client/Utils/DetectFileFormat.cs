/*
 * Classifies a file or stream as a FENNEDOR secure mail or a transport mail, and returns Unknown
 * for anything else. A secure mail is anything that decodes into at least one OpenPGP object,
 * armored or binary; a transport mail is a MIME message carrying the X-Fennedor-TransportMail
 * header. The two checks run in that order and the first match wins. Each stream check turns any
 * exception into false. The filename overloads open the file separately for each check, while the
 * stream overload shares one stream between both checks.
 */
namespace Fennedor.Client.Utils;

using System.Diagnostics.CodeAnalysis;
using MimeKit;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Solterix.Pgp;

public class DetectFileFormat
{
    public static FileFormat DetectFormat(string filename)
    {
        if (IsFennedorSecureMail(filename)) return FileFormat.FennedorSecureMail;
        if (IsFennedorTransportMail(filename)) return FileFormat.FennedorTransportMail;
        return FileFormat.Unknown;
    }

    /// <summary>
    /// Both checks read the same stream; it is rewound after the PGP check, so the transport
    /// check reads it from where it started.
    /// </summary>
    public static FileFormat DetectFormat(Stream stream)
    {
        // Reading Position requires a seekable stream; a non-seekable one throws here, before any
        // check runs.
        var start = stream.Position;
        // A match returns at once and leaves the stream wherever the PGP reader stopped.
        if (IsFennedorSecureMail(stream)) return FileFormat.FennedorSecureMail;
        stream.Position = start;
        // The stream is not rewound after this check, so callers that reuse it must reset the
        // position themselves.
        if (IsFennedorTransportMail(stream)) return FileFormat.FennedorTransportMail;
        return FileFormat.Unknown;
    }

    #region SecureMail

    [SuppressMessage("Usage", "CA1031:Do not catch general exception types")]
    [SuppressMessage("Minor Code Smell", "S2486:Generic exceptions should not be ignored")]
    public static bool IsFennedorSecureMail(string filename)
    {
        // A missing path is reported as false rather than as an exception.
        if (!File.Exists(filename)) return false;
        using var fileStream = File.OpenRead(filename);
        try
        {
            return IsFennedorSecureMail(fileStream);
        }
        catch
        {
            return false;
        }
    }

    [SuppressMessage("Usage", "CA1031:Do not catch general exception types")]
    [SuppressMessage("Minor Code Smell", "S2486:Generic exceptions should not be ignored")]
    public static bool IsFennedorSecureMail(Stream stream)
    {
        try
        {
            var pgpFactory = new PgpObjectFactory(PgpUtilities.GetDecoderStream(stream));
            // Only the first object is read: the stream counts as a secure mail once one PGP
            // object decodes, and nothing is decrypted or checked further.
            return pgpFactory.NextPgpObject() != null;
        }
        catch
        {
            return false;
        }
    }

    #endregion SecureMail

    #region TransportMail

    [SuppressMessage("Usage", "CA1031:Do not catch general exception types")]
    [SuppressMessage("Minor Code Smell", "S2486:Generic exceptions should not be ignored")]
    public static bool IsFennedorTransportMail(string filename)
    {
        // A missing path gives false; otherwise the whole file is parsed as MIME, and only its
        // top-level headers are consulted.
        if (!File.Exists(filename)) return false;
        try
        {
            var msg = MimeMessage.Load(filename);
            return msg.Headers.Contains("X-Fennedor-TransportMail");
        }
        catch
        {
            return false;
        }
    }

    [SuppressMessage("Usage", "CA1031:Do not catch general exception types")]
    [SuppressMessage("Minor Code Smell", "S2486:Generic exceptions should not be ignored")]
    public static bool IsFennedorTransportMail(Stream stream)
    {
        try {
            var msg = MimeMessage.Load(stream);
            return msg.Headers.Contains("X-Fennedor-TransportMail");
        }
        catch
        {
            return false;
        }
    }

    #endregion TransportMail
}
