namespace JalmeTia.Core.Install;

/// <summary>
/// An install record kept in memory, for tests. It follows the real
/// registry's case rule: names compare ignoring case, and values are kept
/// as written.
/// </summary>
public sealed class InMemoryInstallRecord : IInstallRecord
{
    /// <summary>
    /// Keys ignore case, as registry value names do, so "datadir" finds "DataDir".
    /// </summary>
    public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, string> Legacy { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string? Read(string name) => Values.GetValueOrDefault(name);

    public void Write(string name, string value) => Values[name] = value;

    /// <summary>
    /// Removing a missing name does nothing, as the registry delete with throwOnMissingValue false
    /// does.
    /// </summary>
    public void Delete(string name) => Values.Remove(name);

    public string? ReadLegacy(string name) => Legacy.GetValueOrDefault(name);
}
