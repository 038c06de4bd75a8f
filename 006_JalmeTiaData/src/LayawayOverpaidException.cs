using System.Globalization;

namespace JalmeTia.Data;

/// <summary>A tender asked more of a layaway account than the account is due, and is refused.
/// <see cref="Due"/> is what the account is due.</summary>
public sealed class LayawayOverpaidException : InvalidOperationException
{
    /// <param name="state">What the account is when it takes no payment at all ("completed",
    /// "cancelled"); null when the tender is only more than is due.</param>
    public LayawayOverpaidException(string code, decimal asked, decimal due, string? state)
        : base(state is null
            ? string.Create(CultureInfo.InvariantCulture, $"Layaway {code} is due {due:0.00}; {asked:0.00} is more than that. Nothing was recorded.")
            : $"Layaway {code} is {state} and takes no more payments. Nothing was recorded.")
    {
        Code = code;
        Asked = asked;
        Due = due;
    }

    /// <summary>The account's own identifier - the reference the customer quotes.</summary>
    public string Code { get; }

    /// <summary>What the tender asked for; see <see cref="Due"/> for what the account is due.</summary>
    public decimal Asked { get; }

    /// <summary>What the account is due.</summary>
    public decimal Due { get; }
}
