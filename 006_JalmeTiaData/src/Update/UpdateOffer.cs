namespace JalmeTia.Data.Update;

/// <summary>
/// What is being offered to put on screen for installation.
/// </summary>
public sealed record UpdateOffer(
    string Version, string Current, string? Notes, bool Required);
