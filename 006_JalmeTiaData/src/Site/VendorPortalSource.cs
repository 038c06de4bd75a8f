using System;
using System.Collections.Generic;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Core.Store;
using JalmeTia.Core.Sync;
using JalmeTia.Core.VendorPortal;

namespace JalmeTia.Data.Site;

/// <summary>
/// What a pass needs, gathered up front. Every member is a function because every one of them is read on
/// the register's UI thread and the push runs on a background thread — the same reason
/// <see cref="SiteSyncSource"/> does it this way, and the same answer: the reader owns the lock (the
/// stores stitch sales before they read; here the reads either are the lock or run under the register's
/// own), nothing of SQL's comes with the snapshot.
///
/// <para><see cref="W9Keys"/> is a per-vendor collection rather than one key, because the keys are PER
/// VENDOR (one leaked code opens one W-9, nothing else). A single key here would put the same
/// IRS registration number in every tax form in the mall, which is precisely what the envelope design
/// and the per-vendor archive exist to prevent.</para>
/// </summary>
public sealed record VendorPortalSource(
    Func<StoreSettings> Store,
    Func<IReadOnlyList<Dealer>> Dealers,
    Func<IReadOnlyList<CompletedSale>> Sales,
    Func<IReadOnlyList<SaleCorrection>> Corrections,
    Func<DealerAccountBook> Book,
    IVendorPortalStore Portal,
    Func<bool> IsMain,
    Func<(int Sequence, string Name)> Register,
    IForm1099IssueStore? Issued1099 = null)
{
    /// <summary>The site's trust — polled, not pushed.</summary>
    public Func<SiteTrust>? Trust { get; init; }

    /// <summary>The per-vendor W-9 keys this register has issued; see the type note.</summary>
    public VendorW9Keys? W9Keys { get; init; }

    /// <summary>
    /// The shop's own secret-protection seam — <c>PlainSecretProtector</c> where there is no machine key
    /// (a containerized mall), DPAPI through <c>SecretProtection</c> where the flag is on. Optional only so
    /// a caller that never uploads a W-9 — most tests — does not have to supply one.
    /// </summary>
    public ISecretProtector? Secrets { get; init; }

    /// <summary>Where a refusal sentence is recorded; off the UI thread, unbounded, never throws.</summary>
    public Action<string>? RecordSecurity { get; init; }

    /// <summary>The evening's yes/no answers; empty until the owner has decided.</summary>
    public Func<IReadOnlyList<ConflictDecision>>? ConflictAnswers { get; init; }
}

/// <summary>
/// One pass, narrated for the console's Portal tab and the archive: what was talked about, what the site
/// answered, what changed.
/// </summary>
public sealed record VendorPortalPass(DateTimeOffset At, bool Ok, string Said);
