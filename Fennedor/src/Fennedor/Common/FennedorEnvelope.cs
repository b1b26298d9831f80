/*
 * Holds the routing data of a message as custom MIME-style headers: a version, one sender and any
 * number of To, Cc and Bcc recipients. Saving builds a MimeKit HeaderList and writes it as UTF-8
 * text lines. Loading parses the headers back with MimeParser. LoadFromFile calls Clear first, so
 * a reused instance does not keep recipients from an earlier load. The version and sender headers
 * are required. The recipient headers are optional and may repeat.
 */
using System.Text;

using MimeKit;

namespace Fennedor.Common;

public class FennedorEnvelope
{
    public static readonly string VERSION_FIELD = "X-FENNEDOR";
    public static readonly string FROM_FIELD = "X-FENNEDOR-From";
    public static readonly string TO_FIELD = "X-FENNEDOR-To";
    public static readonly string CC_FIELD = "X-FENNEDOR-Cc";
    public static readonly string BCC_FIELD = "X-FENNEDOR-Bcc";
    
    private static readonly string DEFAULT_VERSION = "1.0";

    public string Version { get; set; } = DEFAULT_VERSION;
    public MailboxAddress From { get; set; }
    public List<MailboxAddress> To { get; set; } = new();
    public List<MailboxAddress> Cc { get; set; } = new();
    public List<MailboxAddress> Bcc { get; set; } = new();

    private void ParseVersion(HeaderList headerList)
    {
        // The indexer yields the first matching header's value. A null result means the header is
        // absent.
        var versionString = headerList[VERSION_FIELD];
        if (versionString == null)
        {
            throw new Exception("Missing " + VERSION_FIELD + " field.");
        }
        Version = versionString;
    }

    private void ParseFrom(HeaderList headerList)
    {
        var fromString = headerList[FROM_FIELD];
        if (fromString == null)
        {
            throw new Exception("Missing " + FROM_FIELD + " field.");
        }

        From = MailboxAddress.Parse(fromString);
    }
    
    /// <summary>
    /// Each recipient is stored as its own repeated header, so every match becomes one list entry,
    /// in file order. Field names are compared with ==, which is case-sensitive. An unparsable
    /// address makes MailboxAddress.Parse throw and aborts the load.
    /// </summary>
    private void ParseRecipients(HeaderList headerList)
    {
        foreach (var header in headerList.Where(h => h.Field == TO_FIELD))
        {
            var address = MailboxAddress.Parse(header.Value);
            To.Add(address);
        }
        foreach (var header in headerList.Where(h => h.Field == CC_FIELD))
        {
            var address = MailboxAddress.Parse(header.Value);
            Cc.Add(address);
        }
        foreach (var header in headerList.Where(h => h.Field == BCC_FIELD))
        {
            var address = MailboxAddress.Parse(header.Value);
            Bcc.Add(address);
        }
    }

    public void Clear()
    {
        Version = DEFAULT_VERSION;
        From = null;
        To.Clear();
        Cc.Clear();
        Bcc.Clear();
    }

    public void LoadFromFile(string filename)
    {
        // Without this reset, the lists would keep earlier entries and new recipients would be
        // appended to them.
        Clear();
        using (var stream = File.OpenRead(filename))
        {
            var parser = new MimeParser(stream, false);
            var headerList = parser.ParseHeaders();

            ParseVersion(headerList);
            ParseFrom(headerList);
            ParseRecipients(headerList);
        }
    }

    /// <summary>
    /// From must be set before saving, because From.ToString() is called on it unconditionally.
    /// Empty recipient lists simply produce no recipient headers.
    /// </summary>
    public void SaveToStream(Stream stream)
    {
        var headerList = new HeaderList();
        headerList.Add(VERSION_FIELD, Version);
        headerList.Add(FROM_FIELD, From.ToString());
        foreach (var address in To)
        {
            headerList.Add(TO_FIELD, address.ToString());
        }
        foreach (var address in Cc)
        {
            headerList.Add(CC_FIELD, address.ToString());
        }
        foreach (var address in Bcc)
        {
            headerList.Add(BCC_FIELD, address.ToString());
        }

        // The writer uses UTF-8 without a byte order mark, so the output starts directly with the
        // version header. leaveOpen is true, so disposing the writer flushes it but leaves the
        // caller's stream open.
        using var sw = new StreamWriter(stream, new UTF8Encoding(false), 512, true);
        foreach (var header in headerList)
        {
            sw.WriteLine(header.ToString());
        }
    }
    
    public void SaveToFile(string filename)
    {
        using var stream = File.Create(filename);
        SaveToStream(stream);
    }

    public static FennedorEnvelope FromFile(string filename)
    {
        var envelope = new FennedorEnvelope();
        envelope.LoadFromFile(filename);
        return envelope;
    }
}
