using System;
using System.Collections.Generic;
using JalmeTia.Core.Sync;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// The payload of an inbound restore-followed fact: the store's side of the snapshot
/// event the orchestrator hands it. It holds the new generation the outbox restamp keys
/// on, the restore audit's nonce, the restored register, the envelope time, and the
/// restored payload's own rollback prep. That prep is the preview, the surviving invoice
/// floors and the checks set aside. The outbox's restamp uses them to set the restored
/// history aside instead of silently retagging it. Empty floors and no preview are the
/// snapshot's fresh state (nothing to set aside).
/// </summary>
internal sealed record RestoreFollowedPayload(
    int Generation,
    string Nonce,
    int Register,
    DateTimeOffset At,
    RollbackPreview SetAside,
    IReadOnlyDictionary<int, int> InvoiceFloors,
    IReadOnlyList<long> ChecksSetAside);
