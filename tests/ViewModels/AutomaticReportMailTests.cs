/*
 * Turns on the monthly summary mail in the settings screen on 12 May and checks what gets queued:
 * nothing for April, which was over before it was turned on, one mail once the clock reaches 1
 * June, and none on a second ask. The queued mail is sent as an .eml file in the session's mail
 * folder, then read back with MimeKit to check its recipient, its sender and its single PDF
 * attachment.
 */
using JalmeTia.Core.Security;
using JalmeTia.ViewModels;
using JalmeTia.ViewModels.Display;
using JalmeTia.ViewModels.Settings;

namespace JalmeTia.Tests.ViewModels;

public sealed class AutomaticReportMailTests : IDisposable
{
    /// <summary>
    /// A new Guid in "N" form gives each run its own folder; Dispose hands it to
    /// SampleSession.Discard.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "jt-automail-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        SampleSession.Discard(_folder);
    }

    [Fact]
    public async Task The_months_summary_turned_on_in_settings_is_queued_once_the_month_is_over_and_sent_from_the_shops_account()
    {
        var clock = new DialogScript.Clock(new DateTimeOffset(2026, 5, 12, 12, 0, 0, TimeSpan.Zero));
        var s = SampleSession.Compose(new DialogScript(), _folder, clock);
        var admin = AuthorizationResult.AllowedByAdmin(new Operator("u1", "Ada", OperatorKind.Admin));
        var settings = SettingsFlow.Build(s, new DisplayViewModel(new InMemoryDisplayPreferencesStore()), admin);
        var email = settings.Sections.OfType<EmailSectionViewModel>().Single();
        email.PeriodSummaryOn = true;
        email.PeriodSummaryTo = "owner@example.com";
        settings.Accept();

        // April was over before it was turned on; May goes once May is over, and once only.
        Assert.Equal(0, s.AutomaticMail.QueueDue(s));
        // Moving to 1 June puts May behind, so May's summary is now due.
        clock.Now = new DateTimeOffset(2026, 6, 1, 9, 0, 0, TimeSpan.Zero);
        Assert.Equal(1, s.AutomaticMail.QueueDue(s));
        // A second ask the same day queues nothing more, so a month is queued once only.
        Assert.Equal(0, s.AutomaticMail.QueueDue(s));
        Assert.Equal(1, await s.Mail!.SendDueAsync());

        // Sending writes the mail as one .eml file under devices in the session folder.
        var file = Assert.Single(Directory.GetFiles(Path.Combine(_folder, "devices", SampleSession.MailFolder), "*.eml"));
        using var sent = MimeKit.MimeMessage.Load(file);
        Assert.Equal("owner@example.com", sent.To.Mailboxes.Single().Address);
        Assert.Equal(SampleSession.SampleMailAddress, sent.From.Mailboxes.Single().Address);
        Assert.EndsWith(".pdf", Assert.Single(sent.Attachments).ContentDisposition.FileName);
    }
}
