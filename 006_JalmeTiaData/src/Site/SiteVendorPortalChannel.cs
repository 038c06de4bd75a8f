using System;
using System.Threading;
using System.Threading.Tasks;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Core.VendorPortal;

namespace JalmeTia.Data.Site;

/// <summary>
/// The request half of the vendor portal, over the site. Two GETs and four POSTs under
/// <c>/api/v1/vendor-portal/</c>; every GET is signed and pointed at the store's own id by
/// <see cref="SiteClient"/>, so the site serves this store's portal and nobody else's. The send is a plain
/// body too: the signature on the request is the store's proof, so there is no second code to keep.
///
/// One answer, three shapes: the site spoke and said yes, the site spoke and said no (carried on
/// <see cref="VendorPortalCall{T}.Said"/> so a pairing refusal reads cleanly), or the site never
/// spoke. A call that parked nothing always carries a sentence.
///
/// <para>The 1099 download is deliberately NOT here: it returns <c>RotFileList</c> vocabulary
/// this console cannot read. It stays on <c>LiveExportSource.Form1099Connect</c>, the proven reader, until a
/// neutral 1099 route exists.</para>
/// </summary>
public sealed class SiteVendorPortalChannel : IVendorPortalChannel
{
    private readonly SiteClient site;
    private readonly IRegisterSigner signer;

    public SiteVendorPortalChannel(SiteClient client, IRegisterSigner signer)
    { site = client; this.signer = signer; }

    /// <summary>
    /// A non-success response and an unreadable body both end in Failed, each with its own
    /// sentence.
    /// </summary>
    public async Task<VendorPortalCall<PortalState>> StateAsync(CancellationToken cancellationToken)
    {
        SiteResponse response = await site.GetAsync("/api/v1/vendor-portal/state", signer, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccess) return VendorPortalCall<PortalState>.Failed(Problem(response));
        PortalState? state = response.Read<PortalState>();
        // A success whose body does not parse is still a failure: the caller gets a sentence,
        // never a null state.
        return state is null ? VendorPortalCall<PortalState>.Failed("Larkspur's site answered something this register could not read.")
                             : VendorPortalCall<PortalState>.Done(state);
    }

    public async Task<VendorPortalCall<PortalSyncAnswer>> SyncAsync(PortalSyncBody body, CancellationToken cancellationToken)
    {
        byte[] json = SiteClient.JsonBytes(body);
        // The true passed here goes on every POST in this class, while the GETs take no such flag.
        SiteResponse response = await site.PostJsonAsync("/api/v1/vendor-portal/sync", json, signer, true, cancellationToken).ConfigureAwait(false);
        // An empty or unreadable sync answer on success still counts as done, standing in an
        // answer built from null rather than failing the pass.
        return response.IsSuccess ? VendorPortalCall<PortalSyncAnswer>.Done(response.Read<PortalSyncAnswer>() ?? new PortalSyncAnswer(null))
                                  : VendorPortalCall<PortalSyncAnswer>.Failed(Problem(response));
    }

    public async Task<VendorPortalCall<bool>> DocumentAsync(Guid vendorId, PortalDocument document, CancellationToken cancellationToken)
    {
        // Checked before the path is built, since document.Id is read there.
        ArgumentNullException.ThrowIfNull(document);
        // The vendor id is formatted with "D", hyphenated and without braces, so the path segment
        // keeps one fixed shape for every vendor.
        string path = $"/api/v1/vendor-portal/documents/{vendorId:D}/{document.Id}";
        byte[] json = SiteClient.JsonBytes(document);
        SiteResponse response = await site.PostJsonAsync(path, json, signer, true, cancellationToken).ConfigureAwait(false);
        return response.IsSuccess ? VendorPortalCall<bool>.Done(true) : VendorPortalCall<bool>.Failed(Problem(response));
    }

    public async Task<VendorPortalCall<PortalW9State>> W9StateAsync(CancellationToken cancellationToken)
    {
        SiteResponse response = await site.GetAsync("/api/v1/vendor-portal/w9", signer, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccess) return VendorPortalCall<PortalW9State>.Failed(Problem(response));
        PortalW9State? state = response.Read<PortalW9State>();
        return state is null ? VendorPortalCall<PortalW9State>.Failed("Larkspur's site answered something this register could not read.")
                             : VendorPortalCall<PortalW9State>.Done(state);
    }

    public async Task<VendorPortalCall<bool>> W9KeyAsync(PortalW9Key key, CancellationToken cancellationToken)
    {
        byte[] json = SiteClient.JsonBytes(key);
        SiteResponse response = await site.PostJsonAsync("/api/v1/vendor-portal/w9/key", json, signer, true, cancellationToken).ConfigureAwait(false);
        return response.IsSuccess ? VendorPortalCall<bool>.Done(true) : VendorPortalCall<bool>.Failed(Problem(response));
    }

    public async Task<VendorPortalCall<PortalW9AckAnswer>> W9AckAsync(PortalW9Ack ack, CancellationToken cancellationToken)
    {
        byte[] json = SiteClient.JsonBytes(ack);
        SiteResponse response = await site.PostJsonAsync("/api/v1/vendor-portal/w9/ack", json, signer, true, cancellationToken).ConfigureAwait(false);
        // As with sync, a success without a readable body becomes an answer built from null, not a
        // failure.
        return response.IsSuccess ? VendorPortalCall<PortalW9AckAnswer>.Done(response.Read<PortalW9AckAnswer>() ?? new PortalW9AckAnswer(null))
                                  : VendorPortalCall<PortalW9AckAnswer>.Failed(Problem(response));
    }

    /// <summary>
    /// Reached separates a site that answered (status plus its own reason, or "no reason given")
    /// from one never reached, where the response's own message is the whole sentence. Either way
    /// the failed call always carries text.
    /// </summary>
    private static string Problem(SiteResponse r) =>
        r.Reached ? $"Larkspur's site answered {(int?)r.Status}: {r.SiteError ?? "no reason given"}" : r.Message;
}
