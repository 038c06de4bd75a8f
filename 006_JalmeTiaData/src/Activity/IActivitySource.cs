namespace JalmeTia.Data.Activity;

/// One source of the activity feed, read a page at a time from the
/// point `after` names.
public interface IActivitySource
{
    /// <summary>
    /// after is a cursor this source returned earlier, or null to start at the newest; scan caps
    /// entries examined.
    /// </summary>
    ActivityBatch Read(ActivityQuery query, string? after, int scan);
}
