using System;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// A held claim on a set of keys. Disposing it releases the keys, whether or not <see cref="IWriteGuard.Confirm"/> was called.
/// </summary>
public interface IWriteHold : IDisposable
{
    /// <summary>Whether the section committed fresh.</summary>
    bool Fresh { get; }

    /// <summary>The log position the claim's names read behind, or null where there is none.</summary>
    int? BehindOn => null;

    /// <summary>Why the claim's names read behind <see cref="BehindOn"/>.</summary>
    BehindWhy Why => BehindWhy.NotReceived;
}
