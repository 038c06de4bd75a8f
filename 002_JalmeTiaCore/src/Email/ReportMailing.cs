namespace JalmeTia.Core.Email;

/// <summary>
/// "Who is this report going to?" - the dialogue a reprinted report opens.
/// It is a record rather than loose strings because one report reprinted on several days must come
/// back pre-filled with the same addresses, so there is a key to find it by.
///
/// <para>Where it is written down - on <see cref="OutgoingEmail.About"/>, the letter itself - and how
/// it is found again (the newest letter filed under that key) are written in one place only:
/// <see cref="ReportRecipients"/>.</para>
/// </summary>
public sealed record ReportMailing(string Report, string Name)
{
    /// <summary>The kind of report, for instance <c>statement</c>.</summary>
    public string Report { get; init; } = Report;

    /// <summary>What the report is called in the dialogue's own words (for instance "Tax invoice").</summary>
    public string Name { get; init; } = Name;

    /// <summary>Who the party is, in the same terms as <see cref="OutgoingEmail.Party"/>: <c>vendor:00123</c>, <c>customer:7</c>.</summary>
    public string? Party { get; init; }

    /// <summary>
    /// The party's own address on file - the box's pre-fill when no letter for this report has been
    /// sent before.
    /// </summary>
    public string? PartyAddress { get; init; }

    /// <summary>
    /// The key the letter is filed under when it is not the default one, for instance
    /// <c>statement:VEN00123</c> for a vendor's own statement. <c>null</c> means the key is built from
    /// the report and the party (<see cref="About"/>).
    /// </summary>
    public string? FiledUnder { get; init; }

    /// <summary>The key the letter is filed under (<see cref="FiledUnder"/>, written out in one place).</summary>
    public string About => FiledUnder ?? "report:" + Report + (Party is null ? string.Empty : ":" + Party);

    /// <summary>The reprint dialogue for one of a vendor's own reports.</summary>
    public static ReportMailing ForVendor(string report, string name, string dealerCode, string address)
    {
        return new ReportMailing(report, name)
        {
            Party = "vendor:" + Sales.Dealer.NormaliseCode(dealerCode),
            PartyAddress = address,
        };
    }

    /// <summary>
    /// The vendor statement's dialogue, filed under this vendor's own statement key, so that a
    /// statement is only ever pre-filled with the addresses that vendor's statement went to.
    /// </summary>
    public static ReportMailing VendorStatement(string dealerCode, string address) =>
        ForVendor("statement", "Vendor statement", dealerCode, address)
            with { FiledUnder = OutgoingEmail.Statement(dealerCode) };

    /// <summary>The reprint dialogue for one of a customer's own reports.</summary>
    public static ReportMailing ForCustomer(string report, string name, string customerId, string address)
    {
        return new ReportMailing(report, name)
        {
            Party = "customer:" + customerId.Trim(),
            PartyAddress = address,
        };
    }

    /// <summary>
    /// The addresses to pre-fill the dialogue's box with: those of the newest letter filed under
    /// <see cref="About"/> - else the party's own address, when it looks like one. Empty when there is
    /// neither.
    /// </summary>
    public IReadOnlyList<string> Remembered(IEnumerable<OutgoingEmail> outbox)
    {
        // A letter filed under this key wins over the address on file, even when the address on
        // file has since changed.
        IReadOnlyList<string> remembered = ReportRecipients.Last(outbox, About);
        if (remembered.Count > 0)
            return remembered;
        // With no party there is nothing to fall back on. An address on file that does not look
        // like one is left out, not shown as a pre-fill.
        return Party is null || !EmailAddress.LooksRight(PartyAddress)
            ? Array.Empty<string>()
            : new[] { PartyAddress!.Trim() };
    }
}
