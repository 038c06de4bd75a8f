using JalmeTia.Core.Backup;
using JalmeTia.Core.Sync;

namespace JalmeTia.Data.Sqlite;

// Every backup catalog this station has, read as one: a listing merges them by id, remembering which
// catalog first listed each id, and a fetch asks each catalog in turn until one returns a copy.
public sealed class CompositeBackupCatalog : IBackupCatalog
{
    private readonly Func<IReadOnlyList<IBackupCatalog>> _catalogs;
    /// <summary>
    /// Maps each listed id to the place it was first listed at, for Source.
    /// </summary>
    private readonly Dictionary<string, string> _sources = new(StringComparer.Ordinal);

    public CompositeBackupCatalog(Func<IReadOnlyList<IBackupCatalog>> catalogs) { _catalogs = catalogs; }

    public IReadOnlyList<BackupInfo> List()
    {
        var byId = new Dictionary<string, BackupInfo>(StringComparer.Ordinal);
        // The lock keeps a concurrent Source from reading the map while it is half rebuilt.
        lock (_sources)
        {
            _sources.Clear();
            foreach (var catalog in _catalogs())
            {
                foreach (var info in catalog.List())
                    if (byId.TryAdd(info.Id, info))
                        _sources[info.Id] = catalog.Source(info.Id) ?? (catalog is FolderBackupCatalog f ? f.Folder : "here");
            }
        }
        var listed = new List<BackupInfo>();
        listed.AddRange(byId.Values.OrderByDescending(b => b.TakenAt));
        return listed;
    }

    public string? Source(string id)
    {
        // Ids not seen in the last listing give null.
        lock (_sources) return _sources.GetValueOrDefault(id);
    }

    public string? Fetch(string id)
    {
        // A catalog that knew the id but could not reach its copy is a fault; keep it to hand back if no
        // other place still has the backup, rather than reporting "not found" for what is really "broken".
        InvalidOperationException? fault = null;
        foreach (var catalog in _catalogs())
        {
            try
            {
                var taken = catalog.Fetch(id);
                if (taken is not null) return taken;
            }
            catch (InvalidOperationException ex) { fault ??= ex; }
        }
        if (fault is not null) throw fault;
        return null;
    }
}
