/*
 * Tests EmailSender with small test classes for sealing, job claims and the mail transport, plus
 * in-memory outbox and settings. The Sender helper builds one sender whose settings hold a single
 * account. It queues one letter for that account and returns the transport so a test can see what
 * was handed to it. The main flag says whether this register sends at all.
 */
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Email;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.Data.Email;
using JalmeTia.Data.InMemory;

namespace JalmeTia.Tests.Data;

public sealed class EmailSenderTests
{
    private static readonly DateTimeOffset Nine = new(2026, 5, 4, 9, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The account's password is stored sealed; Seals opens it back to "app-password".
    /// </summary>
    private static readonly MailAccount Shop = MailAccount.Gmail(Guid.NewGuid(), "shop@example.com", "The shop") with { SealedPassword = "sealed:app-password" };

    /// <summary>Opens what it sealed: the password is the text after "sealed:".</summary>
    private sealed class Seals : ISecretProtector
    {
        public string Protect(string plaintext) => "sealed:" + plaintext;
        /// <summary>
        /// Text without the prefix opens to null.
        /// </summary>
        public string Unprotect(string stored) => stored.StartsWith("sealed:", StringComparison.Ordinal) ? stored["sealed:".Length..] : null!;
    }

    private sealed class Claims : IJobClaimRepository
    {
        private readonly List<JobClaim> _claims = [];
        public IReadOnlyList<JobClaim> All() => _claims;
        /// <summary>
        /// A key is granted once; any later claim on the same key returns null.
        /// </summary>
        public JobClaim? TryClaim(string key, string stationName, DateTimeOffset at)
        {
            if (_claims.Any(c => c.Key == key)) return null;
            var claim = new JobClaim(Guid.NewGuid(), key, 1, stationName, at);
            _claims.Add(claim);
            return claim;
        }
    }

    private sealed class Transport(EmailAttemptOutcome outcome) : IMailTransport
    {
        public List<(string Password, OutgoingEmail Message)> Sent { get; } = [];
        public Task<MailSendResult> SendAsync(MailAccount account, string password, OutgoingEmail message, CancellationToken cancellationToken = default)
        {
            Sent.Add((password, message));
            // The reply text only distinguishes Sent from every other outcome.
            return Task.FromResult(new MailSendResult(outcome, outcome == EmailAttemptOutcome.Sent ? "handed to smtp.gmail.com" : "the server refused the sign-in"));
        }
    }

    private static (EmailSender Sender, Transport Transport) Sender(EmailAttemptOutcome outcome, bool main = true)
    {
        var settings = new InMemorySettingsStore();
        // Puts the shop account into the settings so the account the queued letter names can be
        // found.
        settings.Store = settings.Store with { Email = settings.Store.Email with { Accounts = [Shop] } };
        var transport = new Transport(outcome);
        var sender = new EmailSender(new InMemoryEmailOutbox(), settings, new Seals(), new Claims(), () => main, () => Nine,
            () => (1, "Front counter"), transport, new ActivityLog(() => Nine));
        // The letter is queued at the same instant the clock reports, and the first pass below
        // finds it due.
        sender.Queue(new OutgoingEmail(Guid.NewGuid(), Shop.Id, "owner@example.com", "End of Day", "Attached.", "report:end-of-day", "Ada", 1, Nine));
        return (sender, transport);
    }

    [Fact]
    public async Task The_main_register_sends_a_waiting_letter_once_with_its_accounts_password()
    {
        var (elsewhere, notSent) = Sender(EmailAttemptOutcome.Sent, main: false);
        // A register that is not main sends nothing, and the transport is never called.
        Assert.Equal(0, await elsewhere.SendDueAsync());
        Assert.Empty(notSent.Sent);

        var (sender, transport) = Sender(EmailAttemptOutcome.Sent);
        Assert.Equal(1, await sender.SendDueAsync());
        // The letter was sent on the first pass, so a second pass finds nothing to send.
        Assert.Equal(0, await sender.SendDueAsync());

        // The transport received the opened password, not the sealed text.
        Assert.Equal("app-password", Assert.Single(transport.Sent).Password);
        Assert.Equal(OutboxState.Sent, Assert.Single(sender.Items()).State);
    }

    [Fact]
    public async Task A_refused_sign_in_fails_the_letter_and_names_the_account_until_the_password_is_typed_again()
    {
        var (sender, _) = Sender(EmailAttemptOutcome.SignInRefused);
        // The SignInRefused reply leaves the letter Failed and lists the account under
        // SignInProblems.
        await sender.SendDueAsync();

        Assert.Equal(OutboxState.Failed, Assert.Single(sender.Items()).State);
        Assert.Equal(Shop.Id, Assert.Single(sender.SignInProblems()).Account.Id);
    }
}
