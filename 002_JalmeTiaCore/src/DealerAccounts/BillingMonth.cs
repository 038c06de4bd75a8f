/*
 * A calendar month used as a billing period, made from any day through Of and turned back into
 * dates through First, Last and the clamped Day. Its text form is the invariant yyyy-MM that
 * ToString writes and TryParse reads back. Parse throws where TryParse would fail. Ordering
 * compares year first, then month.
 */
using System.Globalization;

namespace JalmeTia.Core.DealerAccounts;

/// <summary>A month of the calendar.</summary>
public readonly record struct BillingMonth(int Year, int Month) : IComparable<BillingMonth>
{
    public static BillingMonth Of(DateOnly day) => new(day.Year, day.Month);

    public DateOnly First => new(Year, Month, 1);

    /// <summary>
    /// One month past the first, less a day: for 2024-02 that is 1 March minus one, so 29 February.
    /// </summary>
    public DateOnly Last => First.AddMonths(1).AddDays(-1);

    public int Days => DateTime.DaysInMonth(Year, Month);

    /// <summary>
    /// Stepping from the first of the month means no day can fall off the end; 2024-01 gives
    /// 2023-12.
    /// </summary>
    public BillingMonth Previous => Of(First.AddMonths(-1));

    public BillingMonth Next => Of(First.AddMonths(1));

    public string Name => First.ToString("MMMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>Day of the month, clamped into it - 31 booked into February is the last day of February.</summary>
    public DateOnly Day(int day) => new(Year, Month, Math.Clamp(day, 1, Days));

    public bool Contains(DateOnly day) => day.Year == Year && day.Month == Month;

    /// <summary>
    /// Pads to four and two digits, the exact shape TryParse accepts.
    /// </summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Year:0000}-{Month:00}");

    public static bool TryParse(string? text, out BillingMonth month)
    {
        month = default;
        // Only seven characters with a dash at index 4 pass, so "2024-3" is rejected.
        if (text is null || text.Length != 7 || text[4] != '-') return false;
        // NumberStyles.None refuses signs and spaces; month 13 or year 0 still fail after parsing.
        if (!int.TryParse(text.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out var year)
            || !int.TryParse(text.AsSpan(5, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var monthOfYear)
            || monthOfYear is < 1 or > 12 || year < 1) return false;
        month = new BillingMonth(year, monthOfYear);
        return true;
    }

    public static BillingMonth Parse(string text) =>
        TryParse(text, out var month) ? month : throw new FormatException($"'{text}' is not a month (yyyy-MM).");

    public int CompareTo(BillingMonth other) => (Year, Month).CompareTo((other.Year, other.Month));

    public static bool operator <(BillingMonth a, BillingMonth b) => a.CompareTo(b) < 0;

    public static bool operator >(BillingMonth a, BillingMonth b) => a.CompareTo(b) > 0;

    public static bool operator <=(BillingMonth a, BillingMonth b) => a.CompareTo(b) <= 0;

    public static bool operator >=(BillingMonth a, BillingMonth b) => a.CompareTo(b) >= 0;
}
