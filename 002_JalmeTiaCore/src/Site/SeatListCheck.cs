namespace JalmeTia.Core.Site;

/// <summary>
/// GT's answer about the seat list: the licence problem it reported, and the
/// list itself when one came back.
/// </summary>
public sealed record SeatListCheck(LicenceProblem Problem, SeatList? List)
{
    /// <summary>
    /// No problem was reported and a list came back.
    /// </summary>
    public bool Good => Problem == LicenceProblem.None && List is not null;
}
