using JalmeTia.Core.Issues;

namespace JalmeTia.ViewModels.Issues;

/// <summary>One picture to send with a report, shown as a row.</summary>
public sealed record IssuePictureRow(int Number, string Name, IssuePicture Picture)
{
    /// <summary>Ctrl-1 ... Ctrl-3 removes that picture from the report.</summary>
    public string KeyLabel => $"Ctrl-{Number}";

    /// <summary>
    /// The picture's own bytes, not a copy; the bytes that are sent are the bytes shown.
    /// </summary>
    public byte[] Data => Picture.Data;

    /// <summary>
    /// Without a known size only the megabytes are shown, as in "2.4 MB" against "800 x 600, 2.4
    /// MB".
    /// </summary>
    public string Details =>
        Picture.Size is { } size
            ? $"{size.Width} x {size.Height}, {IssuePictures.Megabytes(Picture.Data.Length)}"
            : IssuePictures.Megabytes(Picture.Data.Length);

    /// <summary>
    /// What a screen reader says for it. The gesture comes after the name; the pictures are
    /// numbered in the order added.
    /// </summary>
    public string AccessibleName => $"Picture {Number}, {Name}, {Details}. {KeyLabel} removes it.";
}
