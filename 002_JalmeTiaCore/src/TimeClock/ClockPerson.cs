using System.Text.Json.Serialization;
using JalmeTia.Core.Security;

namespace JalmeTia.Core.TimeClock;

/// <summary>
/// Someone the physical time clock knows by a code.
///
/// <para>A person is switched off with <see cref="Active"/> rather than
/// deleted.</para>
/// </summary>
public sealed record ClockPerson(
    Guid Id,
    string Name,
    ClockPersonKind Kind,
    string Code,
    bool Active,
    Operator By,
    int Register,
    DateTimeOffset At)
{
    /// <summary>The register login this person uses, when <see cref="Kind"/> is <see cref="ClockPersonKind.User"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UserId { get; init; }

    /// <summary>The vendor this person is, when <see cref="Kind"/> is <see cref="ClockPersonKind.Vendor"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? VendorId { get; init; }

    /// <summary>
    /// The <em>display</em> form of the vendor's signing code, shown in
    /// <see cref="KindText"/>.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VendorCode { get; init; }

    /// <summary>True when a register administrator's PIN was entered for this person.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AdminPinEntered { get; init; }

    /// <summary>
    /// The person's code, sealed under the company key.
    /// <para>Null when no seal is kept for this person.</para>
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SealedCode { get; init; }

    /// <summary>
    /// True when the code has just been sealed, so the roster is to be written
    /// back.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Resealed { get; init; }

    /// <summary>What the roster shows for this person's kind.</summary>
    public string KindText => Kind switch
    {
        ClockPersonKind.User => "register user",
        ClockPersonKind.Vendor => $"vendor{(VendorCode is { Length: > 0 } ? $" {VendorCode}" : "")}",
        _ => "time clock only"
    };

    /// <summary>
    /// Why this person cannot be kept, or null if they can.
    /// </summary>
    [JsonIgnore]
    public string? Problem
    {
        // A null SealedCode passes, so a person without a seal is valid; only a seal that is
        // present is tested against the company key.
        get
        {
            // Whitespace-only values count as missing, so a name of spaces fails the same way as
            // an empty one.
            if (string.IsNullOrWhiteSpace(Name))
                return "A person on the time clock needs a name.";
            if (string.IsNullOrWhiteSpace(Code))
                return "A person on the time clock needs a clock code.";
            // Kind alone does not require a UserId; a User entry with a blank login is reported
            // here rather than refused on construction.
            if (Kind == ClockPersonKind.User && string.IsNullOrWhiteSpace(UserId))
                return "A register user on the time clock must name the user.";
            // VendorCode is not checked, so a vendor with no display code is still valid and
            // KindText then shows just "vendor".
            if (Kind == ClockPersonKind.Vendor && VendorId is null)
                return "A vendor on the time clock must name the vendor.";

            // A seal that is present has to be one the company key recognises.
            if (SealedCode is not null
                && !JalmeTia.Core.Security.CompanyKeyring.IsSealed(SealedCode))
                return "A clock code is kept only sealed.";

            // Reaching here means the checks above all passed; only the first failing check is
            // reported, so the order sets which message a person with several faults sees.
            return null;
        }
    }

    /// <summary>
    /// Code and SealedCode are left out, so logging a person never writes the clock code in either
    /// form.
    /// </summary>
    public override string ToString() => $"ClockPerson {Id} {Name} {Kind}";
}
