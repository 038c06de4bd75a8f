namespace JalmeTia.Core.Payments;

/// <summary>How one card try ended.</summary>
public enum CardAttemptOutcome
{
    /// <summary>
    /// Overridden and ShownBack are separate endings from a card simply going through.
    /// </summary>
    WentThrough,
    DidNotGoThrough,
    Overridden,
    ShownBack
}

/// <summary>
/// Unknown is the value when the terminal does not report the kind of card.
/// </summary>
public enum CardType
{
    Unknown,
    Credit,
    Debit
}
