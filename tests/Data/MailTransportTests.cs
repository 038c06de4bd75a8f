/*
 * Tests the two mail transports. SimulatedMailTransport writes the message to a folder as an .eml
 * file named by the message id and marks the subject and body with DemoMark. MailKitTransport.Mime
 * builds the MIME message for a letter. Each test instance gets its own temporary folder, removed
 * in Dispose.
 */
using JalmeTia.Core;
using JalmeTia.Core.Email;
using JalmeTia.Data.Email;

namespace JalmeTia.Tests.Data;

public sealed class MailTransportTests : IDisposable
{
    /// <summary>
    /// A new GUID in the folder name keeps each instance's files apart.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "jalmetia-mail-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    private static readonly MailAccount Account = MailAccount.Gmail(Guid.NewGuid(), "office@mall.example", "Mall office");

    private static OutgoingEmail Statement(params EmailAttachment[] attachments) =>
        new(Guid.NewGuid(), Account.Id, "dana@vendor.example", "March statement", "Your statement is attached.",
            OutgoingEmail.Statement("D1"), "Front", 1, new DateTimeOffset(2026, 4, 1, 9, 0, 0, TimeSpan.Zero))
        { Attachments = attachments };

    [Fact]
    public async Task A_mail_sent_through_the_sample_transport_is_written_marked_as_sample_and_never_sent()
    {
        var message = Statement();

        // The password is not used, yet the simulated transport reports Sent.
        var result = await new SimulatedMailTransport(_folder).SendAsync(Account, "unused", message);

        Assert.Equal(EmailAttemptOutcome.Sent, result.Outcome);
        // The file name is the message id in "N" format, 32 hex digits without hyphens, plus
        // ".eml".
        using var written = MimeKit.MimeMessage.Load(Path.Combine(_folder, message.Id.ToString("N") + ".eml"));
        Assert.Equal(DemoMark.Subject("March statement"), written.Subject);
        Assert.Equal("dana@vendor.example", written.To.Mailboxes.Single().Address);
        // The body begins with the mark DemoMark.Body gives for empty text, trailing whitespace
        // trimmed, so the letter's own text can follow it.
        Assert.StartsWith(DemoMark.Body(string.Empty).TrimEnd(), written.TextBody);
        // The Message-Id is the same N-format id followed by the domain of the account's address.
        Assert.Equal($"{message.Id:N}@mall.example", written.MessageId);
    }

    [Fact]
    public void A_message_with_files_carries_the_text_first_and_each_file_after_it()
    {
        var pdf = new EmailAttachment("statement.pdf", "application/pdf", [1, 2, 3]);

        using var mime = MailKitTransport.Mime(Account, Statement(pdf));

        // With one file attached, the body is a two-part Multipart: the text part first, then the
        // file under its own name.
        var parts = Assert.IsType<MimeKit.Multipart>(mime.Body);
        Assert.Equal(2, parts.Count);
        Assert.IsType<MimeKit.TextPart>(parts[0]);
        Assert.Equal("statement.pdf", Assert.IsType<MimeKit.MimePart>(parts[1]).FileName);
    }
}
