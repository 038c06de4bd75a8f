using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace JalmeTia.Core.Site;

/// <summary>
/// Lets a shop out of a PIN it has forgotten, on a grant signed by the vendor's site.
/// </summary>
/// <remarks>
/// A grant is nine lines the vendor's site signs:
/// <code>
/// Larkfield-Mall-Manager PIN reset v1
/// key: &lt;16 lower-case hex, the licence key id&gt;
/// customer: &lt;the shop's customer key&gt;
/// register: &lt;the register's key fingerprint&gt;
/// nonce: &lt;32 lower-case hex, one the register generated&gt;
/// issued: &lt;RFC 3339, UTC, to the second&gt;
/// expires: &lt;RFC 3339, after issued, at most fifteen minutes&gt;
/// by: owner | support
/// staff: - | &lt;for support only: the staff member, on one line&gt;
/// </code>
/// The customer binds it to a shop, the register to one register of that shop, and the
/// nonce to the one request that register made.
/// </remarks>
public sealed partial record PinResetGrant(
    string Key, string Customer, string Register, string Nonce,
    string Issued, string Expires, string By, string Staff)
{
    /// <summary>The longest a grant may run, from issue to expiry.</summary>
    public static readonly TimeSpan MaxLength = TimeSpan.FromMinutes(15);

    /// <summary>How far in the register's future the issue time may sit.</summary>
    public static readonly TimeSpan ClockAllowance = TimeSpan.FromMinutes(5);

    /// <summary>The first line, so the thing being verified cannot pass as another document.</summary>
    public const string Header = "Larkfield-Mall-Manager PIN reset v1";

    /// <summary>
    /// Values of the by field; a grant whose by field is neither of the first two is refused by
    /// Problem.
    /// </summary>
    public const string Owner = "owner";
    public const string Support = "support";
    /// <summary>
    /// The staff value an owner's grant must carry, so every grant keeps all nine lines.
    /// </summary>
    public const string NoStaff = "-";

    /// <summary>One line of up to 80 characters, with no control characters and no space at either end.</summary>
    [GeneratedRegex(@"^[^\s\p{Cc}](?:[^\p{Cc}]{0,78}[^\s\p{Cc}])?\z")]
    private static partial Regex StaffLine();

    /// <summary>When the grant was issued.</summary>
    public DateTimeOffset IssuedAt => LicenceFormat.ParseTime(Issued);
    /// <summary>The latest this grant remains valid.</summary>
    public DateTimeOffset ExpiresAt => LicenceFormat.ParseTime(Expires);
    /// <summary>True when it was issued by support rather than by the owner.</summary>
    public bool BySupport => By == Support;

    /// <summary>Whose doing it is, in words.</summary>
    public string Who => BySupport ? "Larkfield support (" + Staff + ")" : "the owner via Larkfield's site";

    /// <summary>What is wrong with the shape, or null when there is nothing wrong.</summary>
    public string? Problem()
    {
        if (!LicenceKeyId.IsWellFormed(Key))
        {
            return "key is a licence key id: 16 lower-case hex characters";
        }
        if (Customer is null || !LicenceFormat.Customer().IsMatch(Customer))
        {
            return "customer is a customer key";
        }
        if (Register is null || !LicenceFormat.Fingerprint().IsMatch(Register))
        {
            return "register is a key fingerprint";
        }
        if (Nonce is null || !LicenceFormat.Nonce().IsMatch(Nonce))
        {
            return "nonce is 32 lower-case hex characters";
        }
        // Both times must parse before they are compared; a grant with either unreadable stops
        // here.
        if (!LicenceFormat.TryTime(Issued, out var issued)
            || !LicenceFormat.TryTime(Expires, out var expires))
        {
            return "issued and expires are RFC 3339 UTC to the second";
        }
        // Equal times are refused too, so a grant always runs for some time, and for at most
        // fifteen minutes: issued 10:00:00 allows expires up to 10:15:00.
        if (expires <= issued || expires - issued > MaxLength)
        {
            return $"expires is after issued, by at most {(int)MaxLength.TotalMinutes} minutes";
        }
        if (By is not (Owner or Support))
        {
            return "by is owner or support";
        }
        // Checked after by is known to be owner or support, so exactly one of these two rules
        // applies.
        if (By == Owner && Staff != NoStaff)
        {
            return "an owner's grant names no staff member";
        }
        // The dash is refused for support, so a support grant always names someone other than an
        // owner's placeholder.
        if (By == Support && (Staff is null || Staff == NoStaff || !StaffLine().IsMatch(Staff)))
        {
            return "a support grant names the staff member, on one line of up to 80 characters";
        }
        return null;
    }

    /// <summary>The nine lines the site signs, in order, byte for byte.</summary>
    public string Canonical()
    {
        // Canonical text is what gets signed and compared, so a grant with a bad shape never
        // yields it.
        var problem = Problem();
        if (problem is not null)
        {
            throw new InvalidOperationException("PIN reset grant: " + problem);
        }
        // The header and the eight fields, in order.
        return string.Join('\n',
            [
                Header,
                "key: " + Key,
                "customer: " + Customer,
                "register: " + Register,
                "nonce: " + Nonce,
                "issued: " + Issued,
                "expires: " + Expires,
                "by: " + By,
                "staff: " + Staff,
            ]);
    }

    /// <summary>Read a grant's nine lines back, or null when it is not one.</summary>
    /// <remarks>
    /// The grant is written back and compared with the text, so anything a lenient parse would
    /// let through, such as a trailing return or text after the last line, is refused.
    /// </remarks>
    public static PinResetGrant? Parse(string? text)
    {
        if (text is null)
        {
            return null;
        }
        // Only a newline splits lines; a return before a newline stays in the field and the round
        // trip below refuses it.
        var lines = text.Split('\n');
        // Exactly nine lines: a trailing newline makes a tenth, empty line and fails here.
        if (lines.Length != 9 || lines[0] != Header)
        {
            return null;
        }
        var fields = new[] { "key", "customer", "register", "nonce", "issued", "expires", "by", "staff" };
        var values = new string[fields.Length];
        for (var index = 0; index < fields.Length; index++)
        {
            // Fields must appear in this fixed order, each on its own line under its own name.
            var value = LicenceFormat.Field(lines[index + 1], fields[index]);
            if (value is null)
            {
                return null;
            }
            values[index] = value;
        }
        var result = new PinResetGrant(values[0], values[1], values[2], values[3], values[4], values[5], values[6], values[7]);
        // Problem is checked first because Canonical throws on a bad shape; the comparison then
        // refuses any text the site could not have signed byte for byte.
        return result.Problem() is null && result.Canonical() == text ? result : null;
    }

    /// <summary>Check a signed grant against the keys this program trusts.</summary>
    /// <remarks>Checks the signature and whom it names; freshness is <see cref="CheckFresh"/>.</remarks>
    public static PinResetCheck Verify(
        SignedText? signed, LicenceKeySet keys, string customerKey, string registerFingerprint)
    {
        ArgumentNullException.ThrowIfNull(keys);
        if (signed is null)
        {
            return new PinResetCheck(PinResetProblem.Missing, null);
        }
        var grant = Parse(signed.Text);
        if (grant is null)
        {
            return new PinResetCheck(PinResetProblem.Malformed, null);
        }
        // Retired is asked before the key lookup, so a retired key is reported as retired even if
        // it is still listed.
        if (keys.IsRetired(grant.Key))
        {
            return new PinResetCheck(PinResetProblem.RetiredKey, grant);
        }
        var pem = keys.KeyFor(grant.Key);
        if (pem is null)
        {
            return new PinResetCheck(PinResetProblem.UnknownKey, grant);
        }
        // The signature covers the received text itself, which Parse has already shown equals the
        // canonical form.
        if (!LicenceFormat.Verify(pem, "site-pin-reset", signed.Text, signed.Signature))
        {
            return new PinResetCheck(PinResetProblem.BadSignature, grant);
        }
        // Shop and register are compared only after the signature holds, so these answers speak of
        // a grant the site truly issued.
        if (!string.Equals(grant.Customer, customerKey, StringComparison.Ordinal))
        {
            return new PinResetCheck(PinResetProblem.OtherCustomer, grant);
        }
        if (!string.Equals(grant.Register, registerFingerprint, StringComparison.Ordinal))
        {
            return new PinResetCheck(PinResetProblem.OtherRegister, grant);
        }
        return new PinResetCheck(PinResetProblem.None, grant);
    }

    /// <summary>Whether the grant answers the given request and is in date, as of <paramref name="now"/>.</summary>
    /// <remarks>
    /// Its nonce, and its times read against <paramref name="now"/>.
    /// </remarks>
    public PinResetProblem CheckFresh(string? nonce, DateTimeOffset now)
    {
        // Ordinal comparison, and a null nonce never matches because a parsed grant always has
        // one.
        if (!string.Equals(Nonce, nonce, StringComparison.Ordinal))
        {
            return PinResetProblem.WrongNonce;
        }
        // An issue time up to five minutes ahead of this clock is still accepted, to allow for
        // clock drift between the site and the register.
        if (IssuedAt > now + ClockAllowance)
        {
            return PinResetProblem.NotYet;
        }
        // Expiry is exclusive: at the exact expires second the grant has run out.
        if (now >= ExpiresAt)
        {
            return PinResetProblem.Expired;
        }
        return PinResetProblem.None;
    }

    /// <summary>A problem, in words.</summary>
    public static string Explain(PinResetProblem problem)
    {
        // Unlisted values fall back to the enum's name rather than throwing.
        return problem switch
        {
            PinResetProblem.None => "a good grant",
            PinResetProblem.Missing => "no grant from Larkfield's site",
            PinResetProblem.Malformed => "a grant not in Larkfield's format",
            PinResetProblem.UnknownKey => "a grant signed by a key this program does not trust",
            PinResetProblem.RetiredKey => "a grant signed by a licence key Larkfield has retired",
            PinResetProblem.BadSignature => "a grant whose signature does not verify",
            PinResetProblem.OtherCustomer => "a grant for another shop",
            PinResetProblem.OtherRegister => "a grant for another register",
            PinResetProblem.WrongNonce => "a grant that does not answer this register's request",
            PinResetProblem.NotYet => "a grant dated ahead of this register's clock",
            PinResetProblem.Expired => "a grant that has run out",
            PinResetProblem.Used => "a grant already used for another PIN",
            PinResetProblem.WrittenOutsideIt => "a PIN change written outside the grant's minutes",
            _ => problem.ToString(),
        };
    }
}

/// <summary>One reading of a grant, in the shape a caller acts on.</summary>
public sealed record PinResetCheck(PinResetProblem Problem, PinResetGrant? Grant)
{
    /// <summary>True when it verified against a trusted key and names this register of this shop.</summary>
    public bool Good => Problem is PinResetProblem.None && Grant is not null;
    /// <summary>The problem, in words.</summary>
    public string Words => PinResetGrant.Explain(Problem);
}
