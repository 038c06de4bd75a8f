/*
 * Tests successive passes of the vendor portal uploader against a fake portal channel. On every
 * state call the fake reports one change, "c1", for the invited vendor. It records each sync body
 * it receives and answers by echoing the request ids of any decisions sent. The first pass must
 * send the vendor and one block per window month and hold the change as pending. After the desk
 * rejects the change, the next pass sends that decision and clears pending. The third pass sends
 * no decisions and lists c1 as applied.
 */
using JalmeTia.Core.Sales;
using JalmeTia.Core.VendorPortal;
using JalmeTia.Data.Site;

namespace JalmeTia.Tests.ViewModels;

public sealed class VendorPortalUploaderTests
{
    /// <summary>The portal: it asks one change of the vendor, and takes whatever is sent.</summary>
    private sealed class Portal(Guid vendor) : IVendorPortalChannel
    {
        /// <summary>
        /// Every sync body is kept in order, and the test reads the latest one with [^1].
        /// </summary>
        public List<PortalSyncBody> Sent { get; } = [];

        public Task<VendorPortalCall<PortalState>> StateAsync(CancellationToken cancellationToken) =>
            Task.FromResult(VendorPortalCall<PortalState>.Done(new PortalState(new PortalStateSwitch(true, "1"), [],
                [new PortalStateChange("c1", vendor, new VendorDetails(Phone: "555-0100"), DateTimeOffset.UnixEpoch)], [])));

        public Task<VendorPortalCall<PortalSyncAnswer>> SyncAsync(PortalSyncBody body, CancellationToken cancellationToken)
        {
            Sent.Add(body);
            // A body with null Decisions yields an answer with an empty id list.
            return Task.FromResult(VendorPortalCall<PortalSyncAnswer>.Done(new PortalSyncAnswer([.. body.Decisions?.Select(d => d.RequestId) ?? []])));
        }

        public Task<VendorPortalCall<bool>> DocumentAsync(Guid vendorId, PortalDocument document, CancellationToken cancellationToken) =>
            Task.FromResult(VendorPortalCall<bool>.Done(true));
    }

    [Fact]
    public async Task An_invited_vendors_months_go_to_the_portal_and_their_change_waits_until_it_is_answered()
    {
        var s = DialogScript.Register(new DialogScript());
        // The portal is switched on in the store settings, which the uploader's source reads
        // through a delegate on each pass.
        s.Settings.Store = s.Settings.Store with { VendorPortal = new VendorPortalSettings(true) };
        Dealer vendor = s.Dealers.Search(string.Empty)[0];
        s.VendorPortalDesk.Invite(vendor, "vendor@example.com", "Owner", adminPinEntered: true);
        var portal = new Portal(vendor.Id);
        // Every input reaches the source through a delegate, so each pass reads the register's
        // state as it is at that moment.
        var uploader = new VendorPortalUploader(new VendorPortalSource(() => s.Settings.Store, () => s.Dealers.Search(string.Empty),
                () => s.Sales.Completed, () => s.Corrections.All(), () => s.DealerBook, s.VendorPortalStore, () => true,
                () => (1, "Front counter")), portal, s.Clock, "ab12cd34");

        Assert.True((await uploader.PassAsync())!.Ok);
        var first = portal.Sent[^1];
        Assert.Equal(vendor.Id, Assert.Single(first.Vendors!).Id);
        Assert.Equal(VendorPortalProjection.WindowMonths, first.Blocks!.Count);
        var asked = Assert.Single(uploader.Pending);

        // Rejecting the asked change on the desk records a decision, and the next pass picks it
        // up.
        s.VendorPortalDesk.Reject(asked, "Owner", adminPinEntered: false);
        await uploader.PassAsync();
        Assert.Empty(uploader.Pending);
        Assert.Equal("c1", Assert.Single(portal.Sent[^1].Decisions!).RequestId);

        await uploader.PassAsync();
        Assert.Empty(portal.Sent[^1].Decisions!);
        Assert.Contains("c1", portal.Sent[^1].Applied!);
    }
}
