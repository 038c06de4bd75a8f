/*
 * Tests the outbox rules for one end-of-day letter. Outbox.Of turns its list of attempts into a
 * state, a next try number and a due time, read at 35 minutes past nine. The file also checks
 * which mail account sends for a user and whether the letter's To is a single address.
 */
using JalmeTia.Core.Email;

namespace JalmeTia.Tests.Core;

public sealed class OutboxTests
{
    private static readonly DateTimeOffset Nine = new(2026, 5, 4, 9, 0, 0, TimeSpan.Zero);

    private static readonly OutgoingEmail Letter = new(Guid.NewGuid(), Guid.NewGuid(), "owner@example.com",
        "End of Day", "Attached.", "report:end-of-day", "Ada", 1, Nine);

    /// <summary>
    /// Every attempt carries the same failure text, so the Failed message can be checked for it.
    /// </summary>
    private static EmailAttempt Try(int attempt, EmailAttemptOutcome outcome, int minutes) =>
        new(Letter.Id, attempt, outcome, Nine.AddMinutes(minutes), 1, "smtp.example.com could not be reached");

    private static OutboxItem Of(params EmailAttempt[] attempts) =>
        Outbox.Of(Letter, attempts, new Dictionary<int, DateTimeOffset>(), Nine.AddMinutes(35));

    [Fact]
    public void A_try_that_could_not_reach_the_server_is_tried_again_after_ten_minutes()
    {
        // One failed try at 9:00 makes try 2 due at 9:10. The letter reads as Waiting, and its
        // text shows the try count out of 3.
        var item = Of(Try(1, EmailAttemptOutcome.NotSentTryAgain, 0));

        Assert.Equal(OutboxState.Waiting, item.State);
        Assert.Equal(2, item.NextTry);
        Assert.Equal(Nine.AddMinutes(10), item.Due);
        Assert.Contains("try 2 of 3", item.Said);
    }

    [Fact]
    public void After_three_tries_the_letter_is_given_up()
    {
        // Three failed tries at 0, 10 and 20 minutes use up the three allowed, so the letter is
        // Failed instead of due again.
        var item = Of(Try(1, EmailAttemptOutcome.NotSentTryAgain, 0), Try(2, EmailAttemptOutcome.NotSentTryAgain, 10),
            Try(3, EmailAttemptOutcome.NotSentTryAgain, 20));

        Assert.Equal(OutboxState.Failed, item.State);
        Assert.StartsWith("Not sent after 3 tries: smtp.example.com could not be reached", item.Said);
    }

    [Fact]
    public void A_try_whose_end_is_not_known_is_never_tried_again_by_itself_and_a_sent_one_wins()
    {
        // An Unknown outcome stays Unknown instead of being retried, while a later Sent attempt
        // makes the letter Sent.
        Assert.Equal(OutboxState.Unknown, Of(Try(1, EmailAttemptOutcome.Unknown, 0)).State);
        Assert.Equal(OutboxState.Sent,
            Of(Try(1, EmailAttemptOutcome.Unknown, 0), Try(2, EmailAttemptOutcome.Sent, 10)).State);
    }

    [Fact]
    public void A_person_sends_from_their_own_account_else_from_the_shops()
    {
        var shop = MailAccount.Gmail(Guid.NewGuid(), "shop@example.com", "The shop");
        var ada = MailAccount.Gmail(Guid.NewGuid(), "ada@example.com", "Ada") with { UserId = "ada" };
        var settings = new EmailSettings { Accounts = [ada, shop] };

        // For returns the account whose UserId matches, or else the account with no UserId. With
        // no such shop account, an unmatched user gets null.
        Assert.Same(ada, settings.For("ada"));
        Assert.Same(shop, settings.For("bob"));
        Assert.Same(shop, settings.For(null));
        Assert.Null(new EmailSettings { Accounts = [ada] }.For("bob"));
    }

    [Fact]
    public void A_letter_goes_only_to_something_that_is_an_address()
    {
        Assert.Null(Letter.Problem());
        // A domain without a dot and a list of two addresses are both refused.
        Assert.NotNull((Letter with { To = "owner@example" }).Problem());
        Assert.NotNull((Letter with { To = "owner@example.com, bob@example.com" }).Problem());
    }
}
