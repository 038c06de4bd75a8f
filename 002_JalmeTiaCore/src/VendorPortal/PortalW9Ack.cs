/*
 * Immutable records hold W9 key notices and acknowledgement data for the vendor portal.
 */
using System.Collections.Generic;

namespace JalmeTia.Core.VendorPortal;

public sealed record PortalW9OtherKey(string Kid, int Waiting);
public sealed record VendorW9KeyPublished(string Kid, int Register, System.DateTimeOffset At);
public sealed record PortalW9Refusal(string Id, string Reason);
public sealed record PortalW9Answer(string Id, string Outcome, string Note);
/// <summary>
/// Groups an acknowledgement into three lists: received ids, refusals each with a reason, and
/// answers each with an outcome and note.
/// </summary>
public sealed record PortalW9Ack(IReadOnlyList<string> Received,
    IReadOnlyList<PortalW9Refusal> Refused, IReadOnlyList<PortalW9Answer> Decisions);
public sealed record PortalW9AckAnswer(IReadOnlyList<string> Done);
