/*
 * Exercises CheckRegister over made-up check entries: which unused runs lie between the lowest and
 * highest numbers, which clashes count as collisions, which new entries are refused, and what
 * state a number is in. Every entry comes from one helper that varies only the action, number,
 * purpose and note. Each one pays the same dealer and payee the same 50, so any clash the tests
 * expect comes from number, action, purpose or book alone.
 */
using JalmeTia.Core.Checks;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Security;

namespace JalmeTia.Tests.Core;

public sealed class CheckRegisterTests
{
    private static readonly PostedBy Front = new(new DateTimeOffset(2026, 4, 2, 9, 0, 0, TimeSpan.Zero), "Front", Operator.Station("Front"));

    /// <summary>
    /// Shared by every test in the class and only ever increased, so each entry built gets a
    /// distinct, rising order value.
    /// </summary>
    private static long _order;

    private static CheckEntry Entry(CheckAction action, long number, string paysFor = "pay", string? note = null) =>
        new(Guid.NewGuid(), action, number, Front)
        {
            DealerCode = "D1",
            Payee = "Dana",
            Amount = 50m,
            PaysFor = paysFor,
            Note = note,
            Order = new EntryOrder(++_order, 1, _order),
        };

    [Fact]
    public void Gaps_are_the_unused_runs_between_the_lowest_and_highest_numbers()
    {
        // Numbers 100, 101, 104 and 107 are used, and the voided 104 counts as used. That leaves
        // the runs 102-103 and 105-106, and Next is one past the highest, 108.
        var register = new CheckRegister([
            Entry(CheckAction.Issued, 100, "a"), Entry(CheckAction.Issued, 101, "b"),
            Entry(CheckAction.Voided, 104, note: "spoiled"), Entry(CheckAction.Issued, 107, "c"),
        ]);

        Assert.Equal([(102L, 103L), (105L, 106L)], register.Gaps());
        Assert.Equal(108, register.Next);
    }

    [Fact]
    public void Collisions_name_every_clash_between_registers()
    {
        // 200 is issued twice for different purposes, and 300 is voided and then issued. 400 is
        // issued, voided and reprinted for the same purpose. 500 and 501 are separate numbers
        // issued for the same purpose "e", which the test expects to read as one payment made
        // twice.
        var register = new CheckRegister([
            Entry(CheckAction.Issued, 200, "a"), Entry(CheckAction.Issued, 200, "b"),
            Entry(CheckAction.Voided, 300, note: "spoiled"), Entry(CheckAction.Issued, 300, "c"),
            Entry(CheckAction.Issued, 400, "d"), Entry(CheckAction.Voided, 400, note: "lost"), Entry(CheckAction.Reprinted, 400, "d"),
            Entry(CheckAction.Issued, 500, "e"), Entry(CheckAction.Issued, 501, "e"),
        ]);

        var found = register.Collisions().Select(c => (c.Kind, c.Number)).ToList();

        Assert.Contains((CheckCollisionKind.NumberIssuedTwice, 200L), found);
        Assert.Contains((CheckCollisionKind.IssuedAfterVoid, 300L), found);
        Assert.Contains((CheckCollisionKind.PrintedAcrossVoid, 400L), found);
        Assert.Contains((CheckCollisionKind.PaidTwice, 500L), found);
    }

    [Fact]
    public void One_payment_live_on_the_same_number_in_two_books_is_paid_twice()
    {
        // The two entries differ only in Book, each a fresh Guid, so the same number and purpose
        // in separate books is still expected to count as paid twice.
        var register = new CheckRegister([
            Entry(CheckAction.Issued, 600, "f") with { Book = Guid.NewGuid() },
            Entry(CheckAction.Issued, 600, "f") with { Book = Guid.NewGuid() },
        ]);

        Assert.Contains(register.Collisions(), c => c.Kind == CheckCollisionKind.PaidTwice && c.Number == 600);
    }

    [Fact]
    public void A_used_or_voided_number_is_refused()
    {
        var register = new CheckRegister([Entry(CheckAction.Issued, 10, "a"), Entry(CheckAction.Voided, 11, note: "spoiled")]);

        // Issuing on the issued 10 or the voided 11, and voiding the already issued 10, are all
        // refused with a non-null reason. The unused 12 gets null.
        Assert.NotNull(register.Refuse([Entry(CheckAction.Issued, 10, "b")]));
        Assert.NotNull(register.Refuse([Entry(CheckAction.Issued, 11, "b")]));
        Assert.NotNull(register.Refuse([Entry(CheckAction.Voided, 10)]));
        Assert.Null(register.Refuse([Entry(CheckAction.Issued, 12, "b")]));
        Assert.Equal(CheckState.Voided, register.StateOf(11));
    }
}
