namespace JalmeTia.Core.Returns;

/// <summary>
/// Whether a completed sale may be cancelled outright (off by default).
/// </summary>
public sealed record SaleVoidSettings(bool On = false)
{
    /// <summary>
    /// One shared instance with cancellation off.
    /// </summary>
    public static SaleVoidSettings Default { get; } = new();
}
