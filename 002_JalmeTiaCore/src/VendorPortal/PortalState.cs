namespace JalmeTia.Core.VendorPortal;

/// <summary>The dealer's portal state: the switch, the vendors, the change requests
/// and the owner requests.</summary>
public sealed record PortalState(
    PortalStateSwitch Portal,
    IReadOnlyList<PortalStateVendor> Vendors,
    IReadOnlyList<PortalStateChange> ChangeRequests,
    IReadOnlyList<PortalStateOwnerRequest> OwnerRequests);

/// <summary>The portal's switch: whether it is enabled, and its version.</summary>
public sealed record PortalStateSwitch(bool Enabled, string Version);

/// <summary>An owner request at this portal, with its signed text.</summary>
public sealed record PortalStateOwnerRequest(
    string Id, Guid VendorId, string Action, string Email, DateTimeOffset CreatedAt)
{
    public JalmeTia.Core.Site.SignedText Signed { get; init; }
}

/// <summary>The vendor portal's wire shapes: money, days, versions and the line
/// hash.</summary>
public static class PortalWire
{
    /// <summary>The zone's IANA name; null when the zone has none.</summary>
    public static string? TimeZone(TimeZoneInfo zone)
    {
        // Throws on a null zone.
        ArgumentNullException.ThrowIfNull(zone);
        // A Windows zone ID with no IANA mapping gives null rather than the Windows name.
        return zone.HasIanaId ? zone.Id
            : TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : null;
    }

    /// <summary>
    /// Uses the invariant culture and a fixed two decimals, so 1.5 is sent as "1.50" and never as
    /// "1,50" under a comma-decimal culture.
    /// </summary>
    public static string Money(decimal amount) => Core.Money.Round(amount).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses the invariant culture so the day is always written in Gregorian ISO form, whatever the
    /// current culture's calendar.
    /// </summary>
    public static string Day(DateOnly day) => day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The bundle identity: lamport, register and seq, preceded by the
    /// generation when it is above 1.</summary>
    /// <param name="generation">The slip's generation (1 for the original
    /// slip).</param>
    public static long[] Version(JalmeTia.Core.DealerAccounts.EntryOrder order, int generation = 1)
        => generation <= 1
            ? [order.Lamport, order.Register, order.Seq]
            : [generation, order.Lamport, order.Register, order.Seq];

    /// <summary>The later of the dealer's and the access's order, with its lamport
    /// advanced by the save count.</summary>
    public static JalmeTia.Core.DealerAccounts.EntryOrder WireOrder(
        JalmeTia.Core.DealerAccounts.EntryOrder dealer, JalmeTia.Core.DealerAccounts.EntryOrder access, long saves)
    {
        // Takes the later of the two orders; when they compare equal, access is used.
        var lowerOrUnknown = dealer.CompareTo(access) > 0 ? dealer : access;
        // Moves the lamport past every save already counted, so with lamport 40 and 3 saves the
        // wire order carries 43.
        return lowerOrUnknown with { Lamport = lowerOrUnknown.Lamport + saves };
    }

    /// <summary>The bundle identity as ordered text: the generation prefix above
    /// generation 1, then the lamport and seq as 20 digits and the register as 6.</summary>
    public static string VersionText(JalmeTia.Core.DealerAccounts.EntryOrder order, int generation = 1)
        => (generation <= 1 ? string.Empty : GenerationPrefix(generation))
            + string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{order.Lamport:D20}.{order.Register:D6}.{order.Seq:D20}");

    /// <summary>The generation prefix: g, six digits and a dot.</summary>
    public static string GenerationPrefix(int generation) => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"g{generation:D6}.");

    /// <summary>Lower-case hex SHA-256 of the sales, charges and checks serialized as
    /// web JSON.</summary>
    public static string Hash(
        IReadOnlyList<PortalSaleLine> sales,
        IReadOnlyList<PortalCharge> charges,
        IReadOnlyList<PortalCheck> checks)
        => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { sales, charges, checks }, Hashing)));

    /// <summary>
    /// Web defaults give camelCase property names, so the hash depends on the property names and
    /// their order. Changing these options, or renaming a property, changes every hash.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Hashing = new(System.Text.Json.JsonSerializerDefaults.Web);
}
