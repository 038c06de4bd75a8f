/*
 * Checks two sync rules. The first is which found conflicts stay open against the answers already
 * recorded, matched by kind, key and weight. The second is how RecordMerge folds saves of one
 * record made apart into a merged payload, a list of clashes and a frontier of latest saves. The
 * second test builds a small edit history by hand and merges it whole. It then extends an earlier
 * merge result with one more save.
 */
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;

namespace JalmeTia.Tests.Core;

public sealed class SyncConflictTests
{
    /// <summary>
    /// One author shared by every recorded answer; matching never looks at who posted it.
    /// </summary>
    private static readonly PostedBy Ada = new(new DateTimeOffset(2026, 5, 4, 9, 0, 0, TimeSpan.Zero), "Register 1", Operator.Admin("admin-1", "Ada"));

    /// <summary>
    /// Every found conflict uses invoice key 3-1042, so only kind and weight vary, the two parts a
    /// test can change in AnswerKey.
    /// </summary>
    private static SyncConflict Found(ConflictKind kind, int weight) =>
        new(kind, "3-1042", weight, "Invoice 3-1042 written twice", "...", []);

    /// <summary>
    /// The answer carries the same key as the found conflict, so whether they match turns on kind
    /// and weight alone.
    /// </summary>
    private static ConflictDecision Answered(ConflictKind kind, int weight) =>
        new(Guid.NewGuid(), kind, "3-1042", weight, "Invoice 3-1042 written twice", "Checked", "", Ada);

    [Fact]
    public void An_answer_closes_a_conflict_until_it_grows_heavier_and_user_conflicts_stay_listed()
    {
        // Same kind, key and weight: the answer covers the conflict and nothing stays open.
        Assert.Empty(SyncConflicts.Open([Found(ConflictKind.InvoiceTwice, 2)], [Answered(ConflictKind.InvoiceTwice, 2)]));
        // A conflict now at weight 3 against an answer given at weight 2 is open again.
        Assert.Single(SyncConflicts.Open([Found(ConflictKind.InvoiceTwice, 3)], [Answered(ConflictKind.InvoiceTwice, 2)]));
        // An answer of another kind leaves the conflict open.
        Assert.Single(SyncConflicts.Open([Found(ConflictKind.InvoiceTwice, 2)], [Answered(ConflictKind.JobTwice, 2)]));
        // UserChangedApart stays listed even with an answer of matching kind, key and weight.
        Assert.Single(SyncConflicts.Open([Found(ConflictKind.UserChangedApart, 1)], [Answered(ConflictKind.UserChangedApart, 1)]));
        // Weight is part of the key, so an answer stored under weight 2 cannot match the same
        // conflict at weight 3.
        Assert.Equal("conflict:InvoiceTwice:3-1042:2", Found(ConflictKind.InvoiceTwice, 2).AnswerKey);
    }

    /// <summary>
    /// City and zip map to one group, "address", so an edit naming "address" covers both fields.
    /// The clash asserted below is grouped as "name", a field not listed here.
    /// </summary>
    private static readonly MergeShape Vendor = new()
    {
        Carried = new HashSet<string>(StringComparer.Ordinal) { "id" },
        Groups = new Dictionary<string, string>(StringComparer.Ordinal) { ["city"] = "address", ["zip"] = "address" },
    };

    /// <summary>
    /// EntryOrder takes the lamport value in its first and third places, with the register between.
    /// When an edit is given, the stored payload is what edit.Into makes of the text.
    /// </summary>
    private static MergeEntry Save(long lamport, int register, string payload, RecordEdit? edit = null) =>
        new(Guid.NewGuid(), new EntryOrder(lamport, register, lamport), edit is null ? payload : edit.Into(payload), false);

    [Fact]
    public void Changes_made_apart_to_different_groups_both_stand_and_to_one_group_clash_until_a_later_save_settles_it()
    {
        var first = Save(1, 1, """{"id":"v1","name":"Ann","city":"Leeds","zip":"1"}""");
        // Renamed and moved both name only first as parent, come from registers 1 and 2, and touch
        // "name" and "address" respectively.
        var renamed = Save(2, 1, """{"id":"v1","name":"Bea","city":"Leeds","zip":"1"}""", new([first.Id], ["name"]));
        var moved = Save(3, 2, """{"id":"v1","name":"Ann","city":"York","zip":"2"}""", new([first.Id], ["address"]));

        // The entries are handed in out of order; the assertions below still get Bea from renamed
        // and York and 2 from moved.
        var both = RecordMerge.Merge(Vendor, [moved, first, renamed]);
        Assert.Empty(both.Clashes);
        var merged = RecordMerge.Parse(both.Merged);
        Assert.Equal(("Bea", "York", "2"), (merged["name"]!.GetValue<string>(), merged["city"]!.GetValue<string>(), merged["zip"]!.GetValue<string>()));
        // No save cites renamed or moved as a parent, so both are heads, listed renamed then
        // moved.
        Assert.Equal([renamed.Id, moved.Id], both.Frontier);

        // RenamedAgain also descends from first and touches "name", so it and renamed both change
        // the same group apart.
        var renamedAgain = Save(4, 2, """{"id":"v1","name":"Cat","city":"Leeds","zip":"1"}""", new([first.Id], ["name"]));
        var clash = Assert.Single(RecordMerge.Merge(Vendor, [first, renamed, moved, renamedAgain]).Clashes);
        // Kept is renamedAgain at lamport 4 and Other is renamed at lamport 2.
        Assert.Equal(("name", renamedAgain.Id, renamed.Id), (clash.Group, clash.Kept, clash.Other));

        // Settled cites all three heads as parents, so it comes after each of them and the name
        // clash is gone.
        var settled = Save(5, 1, """{"id":"v1","name":"Dot","city":"York","zip":"2"}""", new([renamed.Id, moved.Id, renamedAgain.Id], ["name"]));
        var all = RecordMerge.Merge(Vendor, [first, renamed, moved, renamedAgain, settled]);
        Assert.Empty(all.Clashes);
        // With one save after every other, the frontier shrinks to that save.
        Assert.Equal([settled.Id], all.Frontier);
        // Extend adds one save to an earlier result. This save's parents are exactly the frontier
        // of both, so it applies and Eve wins.
        var extended = RecordMerge.Extend(Vendor, both.Merged, both, Save(5, 1, """{"id":"v1","name":"Eve","city":"York","zip":"2"}""", new([renamed.Id, moved.Id], ["name"])));
        Assert.Equal("Eve", RecordMerge.Parse(extended!.Merged)["name"]!.GetValue<string>());
        // RenamedAgain's only parent is first, not the frontier of both, so Extend returns null
        // instead of a result.
        Assert.Null(RecordMerge.Extend(Vendor, both.Merged, both, renamedAgain));
    }
}
