namespace JalmeTia.Sync;

/// <summary>
/// Why a pull from a source came to an end.
/// </summary>
internal enum PullStop
{
    /// <summary>Nothing run yet — the state between passes.</summary>
    None,

    /// <summary>Caught up to the watermark the source announced at the start of the pull.</summary>
    Arrived,

    /// <summary>
    /// Never met this source, and the member's table already holds rows of that company: the
    /// file came from a different store, and copying would corrupt rather than replicate.
    /// </summary>
    NotLetIn,

    /// <summary>Refused the source's entries outright.</summary>
    Refused,

    /// <summary>
    /// This stop shares its name with the Licence message kind, but nothing here ties the enum
    /// value to that message string.
    /// </summary>
    Licence,

    Release,

    /// <summary>Surrendered mid-pull: the source moved to a later clone generation.</summary>
    Generation,

    /// <summary>The source's entries came from an author this register does not trust.</summary>
    NoTrust,

    /// <summary>The source names itself a register number, but its key is not on this register's list.</summary>
    NamedStranger
}
