/*
 * Immutable records describe one vendor's month from a portal: a block carries the vendor id,
 * month text and a SHA-256 string, plus lists of sale lines, charges and checks. Days, prices and
 * amounts are kept as strings.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalmeTia.Core.VendorPortal;

public sealed record PortalSaleLine(string Day, string Invoice, int Register, string Kind,
    string Description, string InventoryNumber, string Type, string TaxCode, int Quantity,
    string UnitPrice, string Discount, string DiscountAmount, string Amount)
{
    /// <summary>
    /// During System.Text.Json serialization, this and MovedTo are left out of the output while
    /// null, so plain sale lines carry neither key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<string>? Notes { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? MovedTo { get; init; }
}
public sealed record PortalCharge(string Day, string Kind, string Text, string Amount);
public sealed record PortalCheck(string Book, string Number, string Day, string Amount, string Pays, bool Voided);
public sealed record PortalBlock(Guid VendorId, string Month, string Sha256,
    IReadOnlyList<PortalSaleLine> Sales, IReadOnlyList<PortalCharge> Charges, IReadOnlyList<PortalCheck> Checks);
