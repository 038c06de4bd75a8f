using System.Globalization;
using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Core.Checks;

/// <summary>One thing the check printer did or was asked to do.</summary>
public sealed record CheckEntry(Guid Id, CheckAction Action, long Number, PostedBy By)
{
    public string? DealerCode { get; init; }
    public string? Payee { get; init; }
    public decimal Amount { get; init; }

    /// <summary>The date on the check.</summary>
    public DateOnly? CheckDate { get; init; }
    public string? Memo { get; init; }

    /// <summary>What the check pays for.</summary>
    public string? PaysFor { get; init; }
    public string? Month { get; init; }
    public string? Note { get; init; }

    /// <summary>The payment run this check belongs to.</summary>
    public Guid? Run { get; init; }

    /// <summary>The checkbook it is drawn on; null means the empty id.</summary>
    public Guid? Book { get; init; }
    /// <summary>
    /// Entries with no checkbook are grouped under the empty id.
    /// </summary>
    public Guid BookId => Book ?? Guid.Empty;

    public SeenPrints? SeenPrints { get; init; }
    public EntryOrder Order { get; init; }

    /// <summary>The check number as text.</summary>
    public string NumberText => Number.ToString(CultureInfo.InvariantCulture);
}
