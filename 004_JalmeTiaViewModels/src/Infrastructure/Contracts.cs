/*
 * Declares tone and brand step enums, plus small interfaces that view models call for desktop
 * links, copying, program files, folders, idle tracking, pictures and receipt looks.
 */
using JalmeTia.Core.Receipts;

namespace JalmeTia.ViewModels.Infrastructure;

public enum BrandStepState { Done, Current, Later }

public interface IDesktop
{
    /// <summary>
    /// OpenLink and Copy each report their outcome as a bool.
    /// </summary>
    bool OpenLink(Uri page);
    bool Copy(string text);
    string ProgramFile(string name);
}

public interface IFolderOpener
{
    void Open(string path);
}

public interface IIdleWatch
{
    void NoteActivity();
    void Tick();
}

public interface IPictureSource
{
    bool CanPaste { get; }
    IReadOnlyList<PictureFile> Pasted();
    IReadOnlyList<PictureFile> Pick();
}

public interface IReceiptLookSource
{
    PictureFile Pick();
    /// <summary>
    /// Decode takes raw bytes together with a maximum width and height, and returns a GrayImage.
    /// </summary>
    GrayImage Decode(byte[] bytes, int maxWidth, int maxHeight);
    IReadOnlyList<string> Fonts();
}

public enum RailTone { Normal, Primary, Danger, Positive, Search, Caution, Muted }

public enum StatusTone { Good, Caution, Problem, Neutral }
