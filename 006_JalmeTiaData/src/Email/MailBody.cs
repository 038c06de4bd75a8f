using System.IO;

using JalmeTia.Core.Email;

using MimeKit;

namespace JalmeTia.Data.Email;

/// <summary>
/// Turns what the office asked for into the body of a message.
///
/// A note with nothing attached is a plain-text part, which is what a person
/// reads in a mail program. A note carrying files is the same text with each
/// file a part of its own beneath it.
/// </summary>
public static class MailBody
{
    /// <summary>
    /// The text part always comes first. When there are attachments it is wrapped in
    /// multipart/mixed, and each file follows it in list order.
    /// </summary>
    public static MimeEntity For(OutgoingEmail message)
    {
        ArgumentNullException.ThrowIfNull(message);

        TextPart text = new("plain") { Text = message.Body };
        if (message.Attachments.Count == 0)
        {
            return text;
        }

        Multipart body = new("mixed");
        body.Add(text);
        foreach (EmailAttachment attachment in message.Attachments)
        {
            // Each file is base64-encoded from a read-only stream over its bytes, so building the
            // body never alters the stored attachment.
            body.Add(new MimePart(attachment.ContentType)
            {
                Content = new MimeContent(new MemoryStream(attachment.Content, writable: false)),
                ContentDisposition = new MimeKit.ContentDisposition(MimeKit.ContentDisposition.Attachment),
                ContentTransferEncoding = MimeKit.ContentEncoding.Base64,
                FileName = attachment.FileName,
            });
        }

        return body;
    }
}
