using JalmeTia.Core.Install;
using JalmeTia.ViewModels.Display;

namespace JalmeTia.App.Infrastructure;

/// <summary>This computer's display preferences, kept as a file in the Windows user's own folder so
/// that they apply before any data is open.</summary>
public sealed class FileDisplayPreferencesStore : IDisplayPreferencesStore
{
    /// <summary>The file the preferences are kept in.</summary>
    public static string DefaultPath => Path.Combine(ProgramIdentity.UserFolder(), "display.json");

    private readonly string _path;

    public FileDisplayPreferencesStore(string? path = null) => _path = path ?? DefaultPath;

    /// <summary>The kept preferences; the defaults when there is no file or it cannot be read.</summary>
    public DisplayPreferences Load()
    {
        try
        {
            return File.Exists(_path) ? DisplayPreferences.Deserialize(File.ReadAllText(_path)) : DisplayPreferences.Default;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return DisplayPreferences.Default;
        }
    }

    public void Save(DisplayPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, preferences.Serialize());
    }
}
