using System;
using System.Collections.Generic;

namespace JalmeTia.Core.VendorPortal;

// ─── The portal access record ───
//
// Every portal operation carries the terminal's portal access state
// {enabled, email?, inviteId?, version?, resetSignIn?}.
// `enabled` determines sign-in eligibility. `email` + `inviteId` carry the
// invitation. `version` is the terminal's stored `portalAccess.version`
// (null on a first contact) and `resetSignIn` is an accept-only recovery
// intent.

/// <summary>
/// Wire DTO for the <c>portalAccess</c> object.
/// <para>
/// <paramref name="Enabled"/> determines sign-in eligibility.
/// <paramref name="InviteId"/> carries the invitation.
/// <paramref name="Version"/> is the terminal's stored
/// version (null on a first contact); <see cref="ResetSignIn"/> is an
/// accept-only recovery intent.</para>
/// </summary>
public sealed record PortalAccessWire(
    bool Enabled,
    string? Email,
    Guid? InviteId,
    long[]? Version)
{
    /// <summary>
    /// Null means the terminal expressed no recovery intent. Kept as an init-only property outside
    /// the positional parameters, so the four-argument constructor and deconstruction stay
    /// unchanged and callers that never set it still compile. Record equality still compares it, so
    /// two access records differing only here are not equal. Because Version is an array, record
    /// equality compares it by reference, not by contents, so two equal-looking version vectors can
    /// make the records unequal.
    /// </summary>
    public bool? ResetSignIn { get; init; }
}

/// <summary>One vendor's portal record.</summary>
public sealed record PortalVendor(
    Guid Id,
    string Code,
    string Name,
    PortalAccessWire Access,
    string Balance,
    IReadOnlyList<string> Booths,
    VendorDetails? Details);

/// <summary>
/// A minimal vendor identity roster entry. It identifies a managed vendor
/// without exposing the portal access/secrets in <see cref="PortalVendor"/>.
/// </summary>
public sealed record PortalRosterEntry(Guid Id, string Code, string Name);

/// <summary>One central-wide register identity.</summary>
public sealed record PortalRegister(int Number, string Name);

/// <summary>
/// One queued central APPLY decision.
/// </summary>
public sealed record PortalDecision(
    string RequestId,
    Guid VendorId,
    string Outcome,
    string At,
    string By,
    string? Note);

/// <summary>
/// Disconnect/Reconnect switch.
/// <c>Enabled == false</c> is a deliberate Disconnect. The consumer
/// dedupes by <c>Version</c>.
/// </summary>
public sealed record PortalSwitch(bool Enabled, long[]? Version);
