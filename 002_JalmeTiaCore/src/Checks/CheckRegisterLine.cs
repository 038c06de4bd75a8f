namespace JalmeTia.Core.Checks;

/// <summary>Register verdict on one check number.</summary>
public sealed record CheckRegisterLine(
    long Number,
    CheckState State,
    CheckEntry? Issue,
    CheckEntry? Void,
    int Reprints,
    IReadOnlyList<CheckEntry> History);

/// <summary>Two issuances of one number without an audited void/void-reissue — stop-ship/Red.</summary>
public sealed record CheckCollision(
    CheckCollisionKind Kind,
    long Number,
    IReadOnlyList<CheckEntry> Entries,
    string Message);
