using System.Globalization;

namespace JalmeTia.Core.Email;

/// <summary>
/// One file carried with an email - for instance a quotation PDF.
/// It names a file and what kind of file it is and carries the bytes; nothing more, because the
/// writing of the file stays with whoever made it.
/// </summary>
public sealed record EmailAttachment(string FileName, string ContentType, byte[] Content)
{
    /// <summary>A PDF, by the word MIME uses for one.</summary>
    public const string Pdf = "application/pdf";

    /// <summary>The most it will carry: 4 MB for all attachments together.</summary>
    public const int MaxTotalBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Why these attachments will not do (<c>null</c>, which is how it is nearly always). A name must
    /// be plain: at most 120 characters, with no control characters and none that a file name cannot
    /// hold.
    /// </summary>
    public static string? Problem(IReadOnlyList<EmailAttachment>? attachments)
    {
        if (attachments is null || attachments.Count == 0)
            return null;
        foreach (EmailAttachment attachment in attachments)
        {
            // A null entry is reported as an empty file rather than thrown, so one bad entry gives
            // a message instead of a crash.
            if (attachment is null || attachment.Content is null || attachment.Content.Length == 0)
                return "An attached file is empty.";
            // These are the characters a Windows file name cannot hold, plus path separators, so a
            // name cannot point into a folder.
            if (string.IsNullOrWhiteSpace(attachment.FileName) || attachment.FileName.Length > 120
                || attachment.FileName.Any(c => char.IsControl(c) || c is '/' or '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|'))
                return "An attached file needs a plain name.";
            // A type needs a slash to look like a MIME type, for instance "application/pdf".
            if (string.IsNullOrWhiteSpace(attachment.ContentType) || !attachment.ContentType.Contains('/'))
                return "An attached file needs its type.";
        }
        // Summed as long so that several large files cannot overflow an int before the comparison.
        // Exactly 4 MB in total is still allowed.
        return attachments.Sum(a => (long)a.Content.Length) <= MaxTotalBytes ? null
            : string.Create(CultureInfo.InvariantCulture, $"The attached files are too large to email (over {MaxTotalBytes / (1024 * 1024)} MB together).");
    }
}
