using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.App.Infrastructure;

/// <see cref="IPictureSource"/> backed by the operating system: a pasted file list, a PNG or
/// a bitmap, and an Open dialog for picture files.
public sealed class WindowsPictureSource : IPictureSource
{
    /// <summary>The name an image paste arrives under.</summary>
    private const string PastedName = "The pasted picture";

    /// <summary>Whether the clipboard carries something this class can hand over. A file list
    /// outranks a bitmap, because that is what File Explorer puts there and what someone
    /// reaches for wanting their files rather than a screenshot of them.</summary>
    public bool CanPaste
    {
        get
        {
            try
            {
                // Text on the clipboard vetoes image formats, so a copy that carries both text and
                // a picture is not offered as a picture; a file list is offered regardless.
                return Clipboard.ContainsFileDropList()
                    || (!Clipboard.ContainsText()
                        && (Clipboard.ContainsData("PNG") || Clipboard.ContainsImage()));
            }
            catch (ExternalException)
            {
                return false; // The clipboard is held by another process for a moment.
            }
        }
    }

    /// <summary>
    /// Takes the clipboard as one or more pictures. Files become files, so everything
    /// <see cref="PictureValidator"/> decides about an upload decides too; image data takes
    /// the format it arrived in where there is one, and is re-encoded to PNG otherwise.
    /// </summary>
    public IReadOnlyList<PictureFile> Pasted()
    {
        try
        {
            if (Clipboard.ContainsFileDropList())
            {
                var files = new List<PictureFile>();
                // Each path becomes a lazy file whose bytes are read only when asked for, so a
                // large paste costs nothing until it is validated.
                files.AddRange(Clipboard.GetFileDropList().Cast<string>().Select(FileOf));
                return files;
            }

            // A "PNG" clipboard entry keeps its own encoding; it is tried before the generic
            // bitmap so transparency and the original bytes survive.
            if (Clipboard.GetData("PNG") is MemoryStream png)
            {
                var bytes = png.ToArray();
                // The bytes are captured once, so every read of this picture returns the same
                // array.
                return [new PictureFile(PastedName, bytes.Length, () => bytes)];
            }

            if (Clipboard.GetImage() is { } image)
            {
                // A clipboard bitmap has no file format of its own, so it is encoded to PNG here.
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                using var memory = new MemoryStream();
                encoder.Save(memory);
                var bytes = memory.ToArray();
                return [new PictureFile(PastedName, bytes.Length, () => bytes)];
            }
        }
        catch (ExternalException)
        {
            // Taken between "there is something" and "give me what there is"; nothing to offer.
        }

        // Reached when the clipboard holds none of the three formats, or was taken mid-read;
        // callers get an empty list, never null.
        return [];
    }

    /// <summary>Asks for pictures to add to the report.</summary>
    public IReadOnlyList<PictureFile> Pick()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Add a picture to the report",
            Filter = "Pictures (PNG, JPEG)|*.png;*.jpg;*.jpeg|All files|*.*",
            Multiselect = true,
            CheckFileExists = true,
        };

        // The dialog is owned by the active window when there is one; with none active the owner
        // is null and the dialog is unowned. Cancel or close gives an empty list.
        return dialog.ShowDialog(Application.Current?.Windows.OfType<Window>().FirstOrDefault(static w => w.IsActive)) is true
            ? [.. dialog.FileNames.Select(FileOf)]
            : [];
    }

    /// <summary>Names a file and knows its size without reading it, which is what decides
    /// whether it is read at all; a file that cannot be inspected has no size, and
    /// <see cref="PictureValidator"/> refuses it as empty before that matters.</summary>
    private static PictureFile FileOf(string path)
    {
        long size;
        try
        {
            size = new FileInfo(path).Length;
        }
        catch (IOException)
        {
            // A missing or locked file is given size zero rather than failing the whole paste or
            // pick.
            size = 0;
        }
        catch (UnauthorizedAccessException)
        {
            size = 0;
        }

        return new PictureFile(Path.GetFileName(path), size, () => File.ReadAllBytes(path));
    }
}
