using JalmeTia.Core.Receipts;

namespace JalmeTia.ViewModels.Infrastructure;

/// <summary>The headless receipt look: no picture to pick or read, no fonts. The hosts wire their own.</summary>
public sealed class NoReceiptLookSource : IReceiptLookSource
{
    /// <summary>Nothing is picked, so the logo stays as it is.</summary>
    public PictureFile? Pick() => null;

    /// <summary>Nothing can be read here, so no logo is made.</summary>
    public GrayImage? Decode(byte[] bytes, int maxWidth, int maxHeight) => null;

    /// <summary>An empty list, never null, so the font choice offers only the usual font.</summary>
    public IReadOnlyList<string> Fonts() => [];
}
