using QRCoder;

namespace JalmeTia.ViewModels.Infrastructure;

/// <summary>
/// The one way the shell builds a QR symbol: a purpose's text into the module grid
/// the prints and the catalog editor's preview draw from.
/// </summary>
public static class QrCode
{
    /// <summary>
    /// The symbol's modules, row-major, dark where the symbol is.
    /// </summary>
    /// <remarks>
    /// Error correction is the medium level.
    /// </remarks>
    public static bool[][] Modules(string text)
    {
        // Empty or null text throws here instead of producing a symbol.
        ArgumentException.ThrowIfNullOrEmpty(text);
        using var generator = new QRCodeGenerator();
        // Both generator and data are disposed on return, so the grid is copied out before that.
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // The matrix is square, and its side grows with text length and the M error correction
        // level.
        var symbol = new bool[data.ModuleMatrix.Count][];
        for (var y = 0; y < symbol.Length; y++)
        {
            // Each row is a bit collection, copied cell by cell into plain bools.
            var row = data.ModuleMatrix[y];
            symbol[y] = new bool[row.Count];
            for (var x = 0; x < row.Count; x++)
                symbol[y][x] = row[x];
        }
        return symbol;
    }
}
