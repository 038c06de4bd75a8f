namespace JalmeTia.Data;

/// <summary>A tender asked more of a layaway account than the account is due, and is refused.
/// <see cref="Due"/> is what the account is due.</summary>
public sealed class LayawayOverpaidException : InvalidOperationException
{
    /// <summary>The account's own identifier - the reference the customer quotes.</summary>
    public string Code { get; }

    /// <summary>What the tender asked for; see <see cref="Due"/> for what the account is due.</summary>
    public decimal Asked { get; }

    /// <summary>What the account is due.</summary>
    public decimal Due { get; }
}
