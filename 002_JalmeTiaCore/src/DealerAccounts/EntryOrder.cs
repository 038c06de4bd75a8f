namespace JalmeTia.Core.DealerAccounts;

/// <summary>
/// A position in the ledger's single global order. compare Lamport, then Register, then Seq: two
/// registers keep their own runs, and a merge stitches them together by rank.
/// </summary>
public readonly record struct EntryOrder(long Lamport, int Register, long Seq) : System.IComparable<EntryOrder>
{
    /// <summary>
    /// Tuples compare element by element, so Register only breaks a Lamport tie and Seq only breaks
    /// a tie on both.
    /// </summary>
    public int CompareTo(EntryOrder other) =>
        (Lamport, Register, Seq).CompareTo((other.Lamport, other.Register, other.Seq));
}
