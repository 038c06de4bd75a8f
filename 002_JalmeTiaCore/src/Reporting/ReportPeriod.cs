using System.Globalization;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// The slice of time a report is about, inclusive of both ends &#x2014; a day, or any longer block
/// of days.
/// </summary>
/// <remarks>
/// Days are dates and nothing else; an instant is placed on its business day
/// (<see cref="BusinessDate"/>).
/// </remarks>
public sealed record ReportPeriod(DateOnly From, DateOnly To, string Label)
{
    /// <summary>One day.</summary>
    public static ReportPeriod Day(DateOnly day, string label) => new(day, day, label);

    /// <summary>True if the instant falls on a day in the period.</summary>
    public bool Covers(DateTimeOffset at) => Covers(BusinessDate.Of(at));

    /// <summary>True if <paramref name="day"/> falls in the period.</summary>
    public bool Covers(DateOnly day) => day >= From && day <= To;

    /// <summary>"dd MMM yyyy" for a day, "dd MMM yyyy to dd MMM yyyy" for a block.</summary>
    public string Dates => From == To
        ? From.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)
        : $"{From.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)} to {To.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)}";
}
