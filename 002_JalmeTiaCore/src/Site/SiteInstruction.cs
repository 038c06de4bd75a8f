using System.Globalization;
using System.Text.RegularExpressions;

namespace JalmeTia.Core.Site;

/// <summary>
/// Something GALBERIX's site asks one shop's program to do, signed with a licence key: take a
/// register out of use (<c>retire-register</c>) or change the lock on the shop's private data
/// (<c>roll-key</c>). Its lines:
/// <code>
/// GT-Mall-Manager instruction v2
/// key: &lt;the licence key id&gt;
/// customer: &lt;the shop's customer key&gt;
/// sequence: &lt;1 or more; the site numbers a shop's instructions in order&gt;
/// action: &lt;retire-register | roll-key&gt;
/// register: &lt;the fingerprint of the register key it names, or -&gt;
/// predecessor: &lt;what it was signed against: the head of that register's record, or the company
///   data key id; none when there was nothing&gt;
/// issued: &lt;RFC 3339, UTC, to the second&gt;
/// reason: &lt;one line&gt;
/// </code>
/// An instruction under the first header (<c>instruction v1</c>) has no predecessor line.
/// </summary>
public sealed partial record SiteInstruction(
    string Key, string Customer, int Sequence, string Action, string? Register, string? Predecessor,
    string Issued, string Reason)
{
    /// <summary>What the register field holds when the instruction names no register.</summary>
    public const string NoRegister = "-";

    [GeneratedRegex(@"^[a-z]+(-[a-z]+)*\z")]
    private static partial Regex ActionPattern();

    [GeneratedRegex(@"^[0-9A-Za-z:._-]{1,128}\z")]
    private static partial Regex PredecessorPattern();

    [GeneratedRegex(@"^[^\s\p{Cc}](?:[^\p{Cc}]{0,198}[^\s\p{Cc}])?\z")]
    private static partial Regex ReasonLine();

    /// <summary>Whether it names a register, by a key's fingerprint.</summary>
    public bool NamesRegister => Register is not null;

    /// <summary>Whether it was signed against what the register held (<c>instruction v2</c>).</summary>
    public bool Bound => Predecessor is not null;

    public DateTimeOffset IssuedAt => LicenceFormat.ParseTime(Issued);

    /// <summary>The instruction, in words that open a sentence.</summary>
    public string Describe()
    {
        var what = Action switch
        {
            "retire-register" => "to take a register out of use",
            "roll-key" => "to change the lock on the shop's private data",
            _ => "to " + Action,
        };
        return $"GALBERIX's site's instruction {Sequence.ToString(CultureInfo.InvariantCulture)}, {what} ({Reason})";
    }

    /// <summary>The first field that is not well formed, in words; null when every one is.</summary>
    public string? Problem()
    {
        if (!LicenceKeyId.IsWellFormed(Key)) return "key is a licence key id: 16 lower-case hex characters";
        if (Customer is null || !LicenceFormat.Customer().IsMatch(Customer)) return "customer is a customer key";
        if (Sequence is < 1 or > 999_999_999) return "sequence is 1 or more";
        if (Action is null || !ActionPattern().IsMatch(Action)) return "action is lower-case words joined by dashes";
        if (Register is not null && !LicenceFormat.Fingerprint().IsMatch(Register)) return "register is a key fingerprint, or -";
        if (Predecessor is not null && !PredecessorPattern().IsMatch(Predecessor)) return "predecessor is one word";
        if (!LicenceFormat.TryTime(Issued, out _)) return "issued is RFC 3339 UTC to the second";
        return Reason is not null && ReasonLine().IsMatch(Reason) ? null : "reason is one line of up to 200 characters";
    }

    /// <summary>The exact text the site signs, under the header its predecessor calls for.</summary>
    public string Canonical()
    {
        if (Problem() is { } problem) throw new InvalidOperationException("site instruction: " + problem);
        var lines = new List<string>
        {
            Bound ? ProtocolLabels.SiteInstructionBound : ProtocolLabels.SiteInstruction,
            "key: " + Key,
            "customer: " + Customer,
            "sequence: " + Sequence.ToString(CultureInfo.InvariantCulture),
            "action: " + Action,
            "register: " + (Register ?? NoRegister),
        };
        if (Bound) lines.Add("predecessor: " + Predecessor);
        lines.Add("issued: " + Issued);
        lines.Add("reason: " + Reason);
        return string.Join('\n', lines);
    }

    /// <summary>The instruction a text is, or null: it has to be that text exactly.</summary>
    public static SiteInstruction? Parse(string? text)
    {
        if (text is null) return null;
        var lines = text.Split('\n');
        var bound = lines[0] == ProtocolLabels.SiteInstructionBound;
        if (lines.Length != (bound ? 9 : 8) || !bound && lines[0] != ProtocolLabels.SiteInstruction) return null;
        var names = bound
            ? new[] { "key", "customer", "sequence", "action", "register", "predecessor", "issued", "reason" }
            : new[] { "key", "customer", "sequence", "action", "register", "issued", "reason" };
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < names.Length; i++)
        {
            if (LicenceFormat.Field(lines[i + 1], names[i]) is not { } value) return null;
            values[names[i]] = value;
        }
        if (!LicenceFormat.Sequence().IsMatch(values["sequence"])) return null;
        var instruction = new SiteInstruction(values["key"], values["customer"], LicenceFormat.Number(values["sequence"]), values["action"],
            values["register"] == NoRegister ? null : values["register"], bound ? values["predecessor"] : null,
            values["issued"], values["reason"]);
        // Written back and compared, so no other spelling of the same fields passes as it.
        return instruction.Problem() is null && instruction.Canonical() == text ? instruction : null;
    }

    /// <summary>Checks a signed instruction against the licence keys and this shop. Precedence:
    /// missing, malformed, retired key, unknown key, bad signature, other customer.</summary>
    public static SiteInstructionCheck Verify(SignedText? signed, LicenceKeySet keys, string customerKey)
    {
        ArgumentNullException.ThrowIfNull(keys);
        if (signed is null) return new(LicenceProblem.Missing, null);
        if (Parse(signed.Text) is not { } instruction) return new(LicenceProblem.Malformed, null);
        if (keys.IsRetired(instruction.Key)) return new(LicenceProblem.RetiredKey, instruction);
        if (keys.KeyFor(instruction.Key) is not { } publicKey) return new(LicenceProblem.UnknownKey, instruction);
        if (!LicenceFormat.Verify(publicKey, "site-instruction", signed.Text, signed.Signature))
            return new(LicenceProblem.BadSignature, instruction);
        return string.Equals(instruction.Customer, customerKey, StringComparison.Ordinal)
            ? new(LicenceProblem.None, instruction)
            : new(LicenceProblem.OtherCustomer, instruction);
    }
}
