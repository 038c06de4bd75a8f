namespace JalmeTia.Core.Reporting;

/// <summary>
/// Money moved with nobody selling anything - a bag of the morning's floor and card slips
/// taken out at drop time, or covers after a correction - either way cash the drawer holds
/// that no receipt lists, so reconciliation can explain it instead of reporting a cash
/// discrepancy.
/// </summary>
/// <param name="Amount">
/// Cash OUT (the pull-outs) is <b>positive</b>; cash IN (a cover) is negative.
/// </param>
/// <remarks>
/// Stores its own <b>station name</b>, not a foreign key.
/// </remarks>
public sealed record CashMove(DateTimeOffset At, string StationName, decimal Amount, int Register = 0);
