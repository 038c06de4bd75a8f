namespace JalmeTia.Core.VendorPortal;

/// <summary>
/// What the portal publisher is set up to do.
/// </summary>
/// <param name="Enabled">Publish any of it at all.</param>
public sealed record VendorPortalSettings(bool Enabled = false)
{
    /// <summary>Off until someone decides otherwise.</summary>
    public static VendorPortalSettings Default { get; } = new();
}
