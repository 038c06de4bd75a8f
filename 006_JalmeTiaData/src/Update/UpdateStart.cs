namespace JalmeTia.Data.Update;

/// <summary>
/// Whether the installer was started; <paramref name="Said"/> is what was said when it was not.
/// </summary>
public sealed record UpdateStart(bool Started, string? Said);
