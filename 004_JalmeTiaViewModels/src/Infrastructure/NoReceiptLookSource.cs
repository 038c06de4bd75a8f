using JalmeTia.Core.Receipts;

namespace JalmeTia.ViewModels.Infrastructure;

/// <summary>For hosts with no file dialog, picture decoder or font list: nothing to pick, decode or list.</summary>
public sealed class NoReceiptLookSource : IReceiptLookSource
{
    /// <summary>
    /// Null, as a dialog closed without a choice, so the logo is left as it is.
    /// </summary>
    public PictureFile? Pick() => null;

    /// <summary>
    /// Null, as a picture that does not decode.
    /// </summary>
    public GrayImage? Decode(byte[] bytes, int maxWidth, int maxHeight) => null;

    /// <summary>
    /// An empty list, so the font box offers only what the settings already hold.
    /// </summary>
    public IReadOnlyList<string> Fonts() => [];
}
