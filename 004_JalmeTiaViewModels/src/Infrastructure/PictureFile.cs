namespace JalmeTia.ViewModels.Infrastructure;

/// <summary>
/// A picture a desk gave an element: its file name, size, and a way to read its bytes.
/// </summary>
public sealed record PictureFile(string Name, long Length, Func<byte[]> Read);
