namespace JalmeTia.Core.Checks;

/// <summary>
/// The SEEN_PRINTS receipt identifier: the unique PrintIDs carried by a physical check.
/// Two values are equal when they carry the same PrintIDs in the same order.
/// </summary>
public sealed record SeenPrints
{
    public SeenPrints(IReadOnlyList<Guid> Ids) => this.Ids = Ids;

    /// <summary>The unique PrintIDs carried, in field order.</summary>
    public IReadOnlyList<Guid> Ids { get; init; }

    /// <summary>
    /// Comparison is order-sensitive, so the same PrintIDs in another order are not equal.
    /// </summary>
    public bool Equals(SeenPrints? other) => other is not null && Ids.SequenceEqual(other.Ids);

    /// <summary>
    /// The hash folds IDs in sequence so it agrees with the order-sensitive Equals.
    /// </summary>
    public override int GetHashCode() => Ids.Aggregate(0, (h, id) => HashCode.Combine(h, id));

    public void Deconstruct(out IReadOnlyList<Guid> Ids) => Ids = this.Ids;
}
