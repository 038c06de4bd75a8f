namespace JalmeTia.ViewModels.Settings;

/// <summary>One file a save wrote: its name, how many rows it holds, and its content.</summary>
public sealed record ShopRecordsFile(string Name, int Rows, string Content);

/// <summary>
/// What one save wrote: the folder, and the files written into it.
/// </summary>
public sealed record ShopRecordsWritten(string Folder, IReadOnlyList<ShopRecordsFile> Files);
