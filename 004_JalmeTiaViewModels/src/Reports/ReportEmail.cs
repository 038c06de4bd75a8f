using System.Globalization;
using System.Text;
using JalmeTia.Core;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Email;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.Data.Email;

namespace JalmeTia.ViewModels.Reports;

/// <summary>
/// Emails a report as a PDF (<see cref="ReportPdf"/>) laid out like the printed page. Recipients are typed
/// or picked from the addresses the shop already knows (<see cref="Saved"/>), starting with the last ones
/// a report went to (<see cref="ReportMailing"/>).
/// </summary>
public static class ReportEmail
{
    /// <summary>What emailing a report does.</summary>
    public const string Help
    = "Emails the report on show as a PDF laid out like the printed page - to the address(es) you type or pick, starting with the last ones it went to - from your own mail account or the shop's "
    + "(Settings > Email). The main register sends it.";


    /// <summary>
    /// Said is shown to the operator; Failed tells a refusal or error from success or stepping
    /// back.
    /// </summary>
    public sealed record Outcome(string Said, bool Failed)
    {
        /// <summary>The operator stepped back without sending: say nothing, and do not say it failed.</summary>
        public static Outcome SteppedBack { get; } = new(string.Empty, false);
    }

    /// <summary>
        /// Queues the report as a PDF for each recipient the operator picks, after approval of the addressing
        /// when <paramref name="approve"/> is given. The main register sends it.
        /// </summary>
        /// <param name="document">The report to send.</param>
        /// <param name="mailing">Who report e-mails went to before, and what they are about.</param>
        public static async Task<Outcome> SendAsync(RegisterServices s, ReportDocument document, ReportMailing mailing, Func<string, Task<AuthorizationResult>> approve = null, string subject = null)
    {
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(mailing);
        EmailSender sender = s.Mail;
        if (sender == null)
        { return new Outcome("This register sends no email: reports are emailed from a register on its database, or tried in sample mode.", true); }

        IReadOnlyList<string> typed = await AskRecipientsAsync(s, document.Title, mailing, sender.Outbox.Messages());
        if (typed == null)
        { return Outcome.SteppedBack; }

        string shown = ReportRecipients.Join(typed);
        Operator who = s.Authorization.CurrentOperator;
        // Approval can hand the send to another operator, whose mail account and name are then
        // used.
        if (approve != null)
        {
            AuthorizationResult granted = await approve(shown);
            if (!granted.Granted)
            { return new Outcome(granted.Refusal ?? "Not allowed: nothing was emailed.", true); }
            who = granted.Operator;
        }

        // A null cashier id is passed when the operator is not a cashier.
        MailAccount account = s.Settings.Store.Email.For(who.AsCashier()?.Id);
        if (account == null || account.Problem() != null)
        { return new Outcome("No mail account is ready to send from: set up the shop's (or your own) in Settings > Email.", true); }

        // A sample run's paper shows it is a sample: stamp the queued copy, never the
        // cached report the screen is showing.
        document = s.SampleMode ? DemoMark.Stamp(document) : document;
        // The attachment is built once and the same copy goes on every recipient's email.
        EmailAttachment attachment = Pdf(document, BusinessDate.Today(s.Clock));
        string tooBig = EmailAttachment.Problem([attachment]);
        if (tooBig != null)
        { return new Outcome($"Not emailed: {tooBig}", true); }

        // How big it is, so the confirmation can name what it sends.
        int pages = ReportPageLayout.Paginate(document).Pages.Count;
        // Size rounds up to whole kilobytes, never less than 1: 1025 bytes is 2 KB, 0 bytes is 1
        // KB.
        string size = string.Create(CultureInfo.InvariantCulture, $"{pages} page{(pages == 1 ? string.Empty : "s")}, {Math.Max(1, (attachment.Content.Length + 1023) / 1024)} KB");
        if (!await s.Dialogs.ShowAsync(new ConfirmViewModel("Email report",
            $"Email \"{document.Title}\" as a PDF ({size}) to {shown}, from {account.FromAddress}?",
            "Send it", false, "No")))
        { return Outcome.SteppedBack; }

        string store = s.Settings.Store.StoreName;
        string body = $"{DemoMark.Plain(document.Title)} from {store} is attached as a PDF ({size}).\r\n\r\nQuestions about it: reply to this email.";
        // One timestamp for every copy, so the emails of one send are queued at the same moment.
        DateTimeOffset now = s.Clock.Now;
        try
        {
            foreach (string to in typed)
            {
                // The same subject goes on every copy; it is built inside the loop but does not
                // depend on the recipient.
                string line = subject ?? $"{store}: {DemoMark.Plain(document.Title)}";
                sender.Queue(new OutgoingEmail(Guid.CreateVersion7(), account.Id, to,
                    s.SampleMode ? DemoMark.Subject(line) : line,
                    s.SampleMode ? DemoMark.Body(body) : body,
                    mailing.About, who.Name, s.Settings.Station.RegisterNumber, now) { Attachments = [attachment] });
            }
        }
        catch (ArgumentException ex)
        { return new Outcome($"Not emailed: {ex.Message}", true); }

        // The log is written only after every copy was queued.
        s.Log.Write("Email", string.Create(CultureInfo.InvariantCulture, $"\"{document.Title}\" emailed as a PDF to {typed.Count} address{(typed.Count == 1 ? string.Empty : "es")} by {who.Name} ({mailing.About})"));
        return new Outcome($"\"{document.Title}\" is in the outbox for {shown}, as a PDF; the main register sends it (Settings > Email shows how it went).", false);
    }

    /// <summary>
        /// The attachment a report e-mail carries: the laid-out pages as a PDF. <paramref name="day"/> goes
        /// into the file name.
        /// </summary>
        public static EmailAttachment Pdf(ReportDocument document, DateOnly day)
    {
        ArgumentNullException.ThrowIfNull(document);
        return new EmailAttachment(ReportPdf.FileName(document.Title, day), "application/pdf",
            ReportPdf.Write(ReportPageLayout.Paginate(document)));
    }

    /// <summary>
        /// Asks the operator whom to email the report to, offering the shop's saved addresses and starting
        /// with the last ones a report went to.
        /// </summary>
        /// <returns>
        /// The addresses to send to, or null when the operator stepped back or picked none.
        /// </returns>
        public static async Task<IReadOnlyList<string>> AskRecipientsAsync(RegisterServices s, string title, ReportMailing mailing, IEnumerable<OutgoingEmail> outbox)
    {
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(mailing);
        IReadOnlyList<SavedAddress> saved = Saved(s);
        LookupViewModel lookup = new($"Email {DemoMark.Plain(title)} - to whom?",
            ("To", "Address(es)", "Whose"),
            q => Recipients(q, saved),
            // The last ones it went to are offered first:
            ReportRecipients.Join(mailing.Remembered(outbox)), null, null);
        // The picked addresses are joined and parsed again so that the list sent is the one the
        // parser keeps; if it keeps none, the operator is treated as having stepped back.
        if (await s.Dialogs.ShowAsync(lookup) && lookup.SelectedValue is IReadOnlyList<string> typed &&
            ReportRecipients.Parse(ReportRecipients.Join(typed), out _) is { Count: > 0 } kept)
        { return kept; }

        return null;
    }

    /// <summary>
        /// The rows offered while recipients are typed: the whole addresses typed so far "As typed", then the
        /// saved addresses matching the fragment still being typed, to pick or to add to them.
        /// </summary>
        public static IEnumerable<LookupRow> Recipients(string typed, IReadOnlyList<SavedAddress> saved)
    {
        ArgumentNullException.ThrowIfNull(saved);
        typed ??= string.Empty;
        IReadOnlyList<string> pieces = ReportRecipients.Pieces(typed);
        // The last piece is a fragment of an address still being typed unless the line ends with a separator:
        bool separated = typed.Length > 0 && typed[^1] is ' ' or ',' or ';';
        string fragment = !separated && pieces.Count > 0 && !EmailAddress.LooksRight(pieces[^1])
            ? pieces[^1] : string.Empty;
        // Everything before the fragment must be a whole address, or nothing is offered:
        List<string> complete = fragment.Length > 0 ? pieces.Take(pieces.Count - 1).ToList() : pieces.ToList();
        if (complete.Any(p => !EmailAddress.LooksRight(p)))
        { yield break; }

        // The same address typed twice, in any case, is offered and sent only once.
        complete = complete.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Only a finished line of one to ten distinct addresses is offered "As typed"; with a
        // fragment still pending, the saved addresses are offered instead, each with the whole
        // addresses before it.
        if (fragment.Length == 0 && complete.Count is > 0 and <= 10)
        { yield return new LookupRow(complete, "As typed", ReportRecipients.Join(complete), complete.Count == 1 ? "1 address" : $"{complete.Count} addresses"); }
        // Ten addresses is the most a row can hold, so at ten or more nothing is offered to add to
        // them.
        if (complete.Count >= 10)
        { yield break; }

        // Saved addresses already in the line are left out; the fragment matches the address or
        // whose it is, ignoring case, and an empty fragment matches every saved address.
        foreach (SavedAddress a in saved.Where(a => !complete.Contains(a.Address, StringComparer.OrdinalIgnoreCase) &&
                (fragment.Length == 0 || a.Address.Contains(fragment, StringComparison.OrdinalIgnoreCase) || a.Whose.Contains(fragment, StringComparison.OrdinalIgnoreCase))))
        {
            List<string> with = [.. complete, a.Address];
            yield return new LookupRow(with, complete.Count == 0 ? "Pick" : "Add", ReportRecipients.Join(with), a.Whose);
        }
    }

    /// <summary>
        /// The addresses the shop already knows: its vendors', its mail accounts', the report routes' in
        /// Settings > Email, and those its outbox already sent to. Each says whose the address is.
        /// </summary>
        public static IReadOnlyList<SavedAddress> Saved(RegisterServices s)
    {
        ArgumentNullException.ThrowIfNull(s);
        List<SavedAddress> found = [];
        void Keep(string address, string whose)
        {
            // The first owner found for an address wins, so the order of the loops below sets what
            // each row says: vendors, then mail accounts, then report routes, then the outbox.
            if (EmailAddress.LooksRight(address) && !found.Any(f => string.Equals(f.Address, address.Trim(), StringComparison.OrdinalIgnoreCase)))
            { found.Add(new SavedAddress(address.Trim(), whose)); }
        }

        foreach (Dealer d in s.Dealers.Search(string.Empty).OrderBy(d => d.Code, StringComparer.OrdinalIgnoreCase))
        { Keep(d.Email, $"Vendor {d.Code} {d.Name}"); }
        EmailSettings store = s.Settings.Store.Email;
        foreach (MailAccount account in store.Accounts)
        { Keep(account.FromAddress, account.UserId == null ? "The shop's mail account" : $"{account.FromName}'s mail account"); }
        foreach (string a in store.EndOfDay.To.Concat(store.PeriodSummary.To))
        { Keep(a, "Gets reports sent by themselves"); }
        // Addresses mail already went to, latest first:
        foreach (OutgoingEmail m in (s.Mail?.Outbox.Messages() ?? []).OrderByDescending(m => m.QueuedAt))
        { Keep(m.To, "Sent to before"); }
        return found;
    }

    /// <summary>
        /// One screen, one key: the screen's type name in kebab case ("EndOfDayViewModel" to
        /// "end-of-day").
        /// </summary>
        public static string ReportKey(Type screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // Only the exact suffix "ViewModel" is removed, case-sensitively; a bare "ViewModel" type
        // name gives an empty key.
        string name = screen.Name.EndsWith("ViewModel", StringComparison.Ordinal)
            ? screen.Name[..^"ViewModel".Length] : screen.Name;
        StringBuilder key = new();
        foreach (char c in name)
        {
            // Each capital after the first starts a new word, so runs of capitals split letter by
            // letter: "VATReport" gives "v-a-t-report".
            if (char.IsUpper(c) && key.Length > 0)
            { key.Append('-'); }
            key.Append(char.ToLowerInvariant(c));
        }

        return key.ToString();
    }
}

/// <summary>
    /// Report periods offered by the tax report ("Today", "Last month").
    /// </summary>
    public static class ReportPeriods
{
    /// <summary>
        /// The quarters are the calendar year's.
        /// </summary>
        public static IReadOnlyList<ReportPeriod> ForTax(DateOnly today)
        => [
            ReportPeriod.Day(today, "Today"),
            ReportPeriod.Day(today.AddDays(-1), "Yesterday"),
            new ReportPeriod(new DateOnly(today.Year, today.Month, 1), today, "Month to date"),
            new ReportPeriod(new DateOnly(today.Year, today.Month, 1).AddMonths(-1),
                new DateOnly(today.Year, today.Month, 1).AddDays(-1), "Last month"),
            new ReportPeriod(new DateOnly(today.Year, (today.Month - 1) / 3 * 3 + 1, 1),
                today, "Quarter to date"),
            new ReportPeriod(new DateOnly(today.Year, (today.Month - 1) / 3 * 3 + 1, 1).AddMonths(-3),
                new DateOnly(today.Year, (today.Month - 1) / 3 * 3 + 1, 1).AddDays(-1), "Last quarter"),
        ];
}
