using System.Collections.ObjectModel;

namespace JalmeTia.Data;

/// <summary>A list handed out as read: a copy taken at the call, which no later record changes
/// and no caller can add to.</summary>
public sealed class SnapshotList<T>(IList<T> items) : ReadOnlyCollection<T>(items);
