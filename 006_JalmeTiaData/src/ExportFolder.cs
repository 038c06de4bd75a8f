using System.Linq;

namespace JalmeTia.Data;

/// <summary>
/// Where the files the program writes out go: the 1099 file and every report CSV.
/// It sits in the <see cref="Environment.SpecialFolder.MyDocuments"/> folder, under the product's own folder, because the
/// program folder can't be written to.
/// </summary>
public sealed class ExportFolder(string folder)
{
    public const string ProductFolder = "JalnoVio";

    public static ExportFolder Default { get; } = new(System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        ProductFolder,
        "Exports"));

    /// <summary>The folder that's asked for. It is made when the first file is written, so until then it doesn't need to exist.</summary>
    public string Folder { get; } = folder;

    /// <summary>
    /// Saves the file under its name. When a file of that name is already there, a number is added
    /// ("name (2).csv", "name (3).csv", ...), so an earlier file is never overwritten.
    /// </summary>
    /// <returns>where it was put.</returns>
    public string Save(string fileName, string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        var name = SafeName(fileName);
        Directory.CreateDirectory(folder);

        // The suffix goes before the extension, so "sales.csv" becomes "sales (2).csv" and keeps
        // opening in the same program.
        var baseName = System.IO.Path.GetFileNameWithoutExtension(name);
        var extension = System.IO.Path.GetExtension(name);
        var candidate = System.IO.Path.Combine(folder, name);
        var copy = 2;
        // Numbering starts at 2 and climbs until a free name turns up; the first copy is the plain
        // name itself.
        while (System.IO.File.Exists(candidate))
        {
            candidate = System.IO.Path.Combine(folder, $"{baseName} ({copy}){extension}");
            copy++;
        }

        // CreateNew throws rather than overwrite if another save takes the same name after the
        // Exists check, so an older file is still never replaced.
        using var stream = new FileStream(candidate, FileMode.CreateNew, FileAccess.Write);
        // The UTF-8 byte-order mark is written so spreadsheet programs read accented names in a
        // CSV correctly.
        using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(true));
        writer.Write(content);
        return candidate;
    }

    /// <summary>
    /// A file name with nothing for Windows to reject in it. Only the characters that can't be in a file name at all
    /// are changed (to '-'); everything else she typed stays.
    /// </summary>
    public static string SafeName(string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        // Windows' reserved characters are added by hand because GetInvalidFileNameChars on other
        // systems lists only a few of them.
        var bad = new HashSet<char>(Path.GetInvalidFileNameChars()) { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };
        // Trim runs first, so leading and trailing spaces are dropped rather than kept in the
        // name.
        return new string(fileName.Trim().Select(c => bad.Contains(c) || char.IsControl(c) ? '-' : c).ToArray());
    }
}
