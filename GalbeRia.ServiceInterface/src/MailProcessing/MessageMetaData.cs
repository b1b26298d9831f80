using System.Collections.Generic;

namespace GalbeRia.ServiceInterface.MailProcessing;

/// <summary>
/// What an encoded mail is: its id, subject, sender and recipients.
/// </summary>
public class MessageMetaData
{
    public string MessageId { get; set; }
    public string Subject { get; set; }
    public string Sender { get; set; }
    public List<string> Recipients { get; set; } = new();
}
