using System.Collections.Generic;

namespace JalmeTia.Core.Sync;

/// <summary>
/// The result of restoring a backup's <b>past</b>: the generation reached,
/// what was set aside, the archive it went to, and a message for the operator.
/// </summary>
public sealed record RollbackOutcome(
    int Generation,
    RollbackPreview SetAside,
    string Archive,
    string Message);

/// <summary>Where the shop stands against the watermark.</summary>
public sealed record GenerationState(
    int Generation,
    IReadOnlyList<string> Lines,
    int Refused);
