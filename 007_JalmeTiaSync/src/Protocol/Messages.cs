using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace JalmeTia.Sync.Protocol;

/// <summary>A page of removed entries.</summary>
public sealed record EntriesReply(List<LogEntry> Entries);

/// <summary>What a client is up to against the shared history: the highest ids it has already drained per
/// origin (its whole view — a fresh client has none and asks for everything) and which generation of that
/// view it is reading (<see cref="JalmeTia.Data.Sqlite.SyncHistory.Generation"/>). Recovery spends that
/// generation: a peer rebuilding the shared history from an archived copy restarts its ids at 1, so a client
/// that reads a new generation has to forget its high water with it — feeding it to the new history unchanged
/// would hide its first ~N returns at N+1.</summary>
public sealed record CountBody(Dictionary<int, long> HighWater, int Generation);

/// <summary>How many removed entries are past a high-water view (the rest you read live).</summary>
public sealed record CountReply(long Count);

/// <summary>An admission asking for a master permit. The site licence rides along when the requester has
/// one and holds no permits at all: the repo's is what starts a deployment's permit history,
/// so a site that admitted without it would leave the other end's history empty and the peers colliding.
/// Omitted by a client still on the old wire, which a peer that has the licence then lets admit without it.
/// <see cref="BySite"/> says the signature came from the site's private key rather than an admin's
/// (a shop's first admin admits itself proving that it holds the repo); the requester's name rides with the
/// request and goes through the normal checks.</summary>
public sealed record AdmitBody(AdmissionRequest Request)
{
    /// <summary>
    /// Null when the requester already holds permits, has no licence, or is still on the old wire.
    /// </summary>
    public LicenceBody? Licence { get; init; }

    /// <summary>
    /// When true, the request's signature is checked against the site's key rather than an admin's.
    /// </summary>
    public bool BySite { get; init; }
}

/// <summary>A third party's answer about a request: the admission it signed (or null to refuse), the admins a
/// permit needs co-signed by — null on a single-server or single-admin site — and, when that third party is
/// the repo, what it takes to start once the co-signature is in: its proof of the site's
/// fingerprint, and the site's fingerprint and head when it has no licence of its own.</summary>
public sealed record AdmitReply(
    Admission? Admission,
    AdmissionApproval? Approval)
{
    /// <summary>
    /// Only set when the answering party is the repo.
    /// </summary>
    public SignedText? SiteProof { get; init; }

    public LicenceBody? Licence { get; init; }

    /// <summary>
    /// Null when no user approvals are required.
    /// </summary>
    public string? UserApprovalsFrom { get; init; }
}

/// <summary>An admin's co-signature of an admission: who signs, the key they signed it with — for a
/// GUI-made admin that is a key the wire didn't start with — and their signature over <see cref="Content"/>.</summary>
public sealed record AdmissionApproval(string AdminId, string AdminName, string StoredKey, string Signature)
{
    /// <summary>The text an admin signs to approve a request.</summary>
    public static string Content(string newKey, string admitterKey, int number, string name)
    {
        // Both keys must be present, because an approval that binds no new key or no admitter
        // would not tie the signature to a particular admission.
        ArgumentException.ThrowIfNullOrWhiteSpace(newKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(admitterKey);
        // The parts are joined by newlines in a fixed order under a versioned header, so any
        // change to the order, the separators or the header alters the signed text and makes
        // signatures made against the old layout fail to verify.
        return string.Create(CultureInfo.InvariantCulture,
            $"LordaRexPos admission approval v1\n{newKey}\n{admitterKey}\n{number}\n{name ?? string.Empty}");
    }
}

/// <summary>A lease announcement.</summary>
public sealed record LeaseBody(string Action, string RecordKey, string User, DateTimeOffset Since);

/// <summary>A hold or release announcement: <see cref="Action"/> is <see cref="Protocol.Action.Hold"/> or
/// <see cref="Protocol.Action.Release"/>; the keys are the units it binds, and the token what the
/// mutating peer holds.</summary>
public sealed record HoldBody(string Action, List<string> Keys, string Token);
