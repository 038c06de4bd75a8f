namespace JalmeTia.Core.Security;

/// <summary>
/// A computer's request to be admitted as a register of the shop: its public
/// key, optionally the register it replaces, the name it asks for and the
/// highest register number it knows of.
/// </summary>
public sealed record AdmissionRequest(string PublicKey, int? Replaces = null, string? Name = null, int HighestKnown = 0)
{
    /// <summary>The number the new register wants, if it has one to ask for.</summary>
    public int? AsNumber { get; init; }

    /// <summary>The six digits the operator types at the second register to admit it.</summary>
    public string PairingCode => new RegisterIdentity(1, PublicKey).PairingCode;

    public override string ToString() => "AdmissionRequest " + PairingCode
        + (Replaces is int r ? $" replacing Register {r}" : string.Empty);
}

/// <summary>
/// The outcome of an admission, kept both as the explanation shown to the
/// operator and as the data row every register adopts.
/// </summary>
public sealed record Admission(int Number, string Name, RegisterRecord Admitted, RegisterRecord? Retired, bool Alone = false)
{
    /// <summary>The record (or two) this admission wrote into the shared list.</summary>
    public IReadOnlyList<RegisterRecord> Records => Retired is null ? [Admitted] : [Retired, Admitted];

    /// <summary>The one sentence the operator is shown, and that the history carries.</summary>
    public string Describe(int highestSeen, string? on = null)
    {
        // The last key on the admitted record is the one just added by Admit, so its AdmittedBy
        // names this admission's operator.
        var admittedBy = Admitted.Keys[^1].AdmittedBy;
        var said = Alone
            ? $"This computer took {Admitted.Label} itself, with no other register to ask - the highest number in its data was {highestSeen.ToString(System.Globalization.CultureInfo.InvariantCulture)} - on {admittedBy}'s word"
            : Admitted.Label + " added by " + admittedBy + (on is null ? string.Empty : " on " + on);
        // Only a record carrying a retirement produces the replacement clause; a replacement that
        // was already out of use reads as a plain admission.
        return Retired?.Retired is { } back
            ? $"{said}, replacing {RegisterRecord.DefaultName(Retired!.Station)}: {RegisterRecord.DefaultName(Retired!.Station)} out of use since {back.At.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)}."
            : said + ".";
    }
}

public static class RegisterNumbering
{
    /// <summary>
    /// The highest register number. No register is numbered beyond it.
    /// </summary>
    public const int HighestNumber = 999999;

    /// <summary>
    /// How far beyond the highest number already known a number proposed by
    /// the new register is believed.
    /// </summary>
    public const int MaxNumbersAheadKnown = 100;

    /// <summary>
    /// Admits the register this request asked for, handing it a number
    /// from the register that admitted it.
    /// </summary>
    /// <remarks>
    /// <paramref name="typedCode"/> must be the six digits on this very
    /// request's own screen (AdmissionRequest.PairingCode); otherwise
    /// nothing is added.
    /// </remarks>
    public static (RegisterList List, Admission Admission) Admit(RegisterList list, AdmissionRequest request,
        string typedCode, string admittedBy, DateTimeOffset when, int highestSeen, Func<int, long> pointOf,
        Func<int, bool>? hasEntriesFrom = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The code is compared after the identity is built from the request, so a wrong code fails
        // before any list is read.
        if (!SameCode(typedCode, request.PairingCode))
            throw new InvalidOperationException(
                "That code is not the one on the new register's screen. Nothing was added.");
        return Number(list, request, admittedBy, when, highestSeen, pointOf, alone: false, hasEntriesFrom);
    }

    /// <summary>
    /// Admits the register with no other register of this shop's data being
    /// able to be asked (note Alone on the result): the caller owns knowing
    /// that rather than this module confirming it.
    /// </summary>
    public static (RegisterList List, Admission Admission) Alone(RegisterList list, AdmissionRequest request,
        string admin, DateTimeOffset when, int highestSeen, Func<int, long> pointOf)
        => Number(list, request, admin, when, highestSeen, pointOf, alone: true);

    /// <remarks>
    /// <paramref name="alone"/> is only carried onto the result.
    ///
    /// <paramref name="hasEntriesFrom"/> (may be null) tells whether a number
    /// has any entry of its own in the recorded history; when it is null,
    /// <paramref name="pointOf"/> is asked instead.
    /// </remarks>
    private static (RegisterList List, Admission Admission) Number(RegisterList list, AdmissionRequest request,
        string admittedBy, DateTimeOffset when, int highestSeen, Func<int, long> pointOf, bool alone,
        Func<int, bool>? hasEntriesFrom = null)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(admittedBy);
        ArgumentNullException.ThrowIfNull(pointOf);

        // The key is checked through a RegisterIdentity built with 1, the same way PairingCode is
        // derived, before the list is searched.
        var problem = new RegisterIdentity(1, request.PublicKey).Problem();
        if (problem != null) throw new ArgumentException(problem, nameof(request));

        // A computer is one register, for ever: a key already on the list,
        // current or retired, is never added again.
        var already = list.Records.FirstOrDefault(r => r.Keys.Any(k => string.Equals(k.PublicKey, request.PublicKey, StringComparison.Ordinal)));
        // The message tells apart a key that is the record's current key from one the record held
        // earlier.
        if (already is not null)
            throw new InvalidOperationException(already.Current?.PublicKey == request.PublicKey
                ? "That register's key is on the list already, as " + already.Label + ". Nothing was added."
                : $"That computer was {already.Label}, which is {already.Status.ToLowerInvariant()}: a register taken out of use is never added again. Nothing was added.");

        // Only a number this close to what is already known is believed
        // (see MaxNumbersAheadKnown).
        var known = Math.Max(highestSeen, list.HighestNumber);
        // Widened to long so that a known number near int.MaxValue cannot overflow when the
        // allowance is added.
        var maxAhead = known + (long)MaxNumbersAheadKnown;
        // Worked example: known 40, HighestKnown 500 gives maxAhead 140, so plausible is 140; a
        // negative HighestKnown clamps to 0 and plausible falls back to highestSeen. The request
        // can raise the count by at most MaxNumbersAheadKnown and never lower it below
        // highestSeen.
        var plausible = (int)Math.Min(Math.Max(highestSeen, Math.Clamp(request.HighestKnown, 0L, maxAhead)), int.MaxValue);

        // Checked before any number is chosen, so a full shop fails with nothing added, whether
        // the number is asked for or handed out.
        if (Math.Max(list.HighestNumber, plausible) + 1L > HighestNumber)
            throw new InvalidOperationException(
                "The shop has given out register numbers up to "
                + Math.Max(list.HighestNumber, plausible).ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
                + ", and "
                + HighestNumber.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
                + " is the most there can be. Nothing was added: call GT.");

        int number;
        if (request.AsNumber is int asked)
        {
            // Checks run in this order so the operator sees the first reason that applies: a
            // non-positive number, one already listed, one with recorded entries, then one too far
            // ahead.
            var refusal = asked < 1 ? "was asked for what is not a register number"
                : list.Knows(asked) ? "has that number on its list already"
                : (hasEntriesFrom is not null ? hasEntriesFrom(asked) : pointOf(asked) > 0) ? "holds entries written as that number"
                : asked > maxAhead || asked > HighestNumber ? "knows numbers only up to " + known.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : null;
            if (refusal != null)
                throw new InvalidOperationException(
                    "That computer took Register " + asked.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " for itself while it had no other register to ask, and this register "
                    + refusal
                    + ": it cannot be added as that number. Nothing was added: call GT.");
            number = asked;
        }
        else number = list.NextNumber(plausible);

        var replaced = request.Replaces is int gone ? list.Find(gone) ?? new RegisterRecord(gone, [], request.Name, null) : null;
        // The new number and the replaced station are excluded from the taken check, so the new
        // register may keep the name of the one it replaces.
        var name = FreeName(list, replaced is null ? [number] : [number, replaced.Station],
            request.Name, replaced?.Name, number);

        RegisterRecord? retired = null;
        // Only a register still in use is retired; replacing one already retired writes no second
        // retirement.
        if (replaced is { IsRetired: false })
            retired = replaced.Retire(pointOf(replaced.Station), admittedBy, when, number);

        var admitted = new RegisterRecord(number, [], name, null).Admit(request.PublicKey, admittedBy, when);
        // The retired record goes before the admitted one, matching the order Admission.Records
        // reports.
        var result = retired is null ? list.With([admitted]) : list.With([retired, admitted]);
        return (result, new Admission(number, name, admitted, retired, alone));
    }


    /// <summary>
    /// The register's name: the name asked for, else the replaced register's
    /// name, else "Register 4". If that is taken by something still on the
    /// list, a count from 2 follows in brackets.
    /// </summary>
    private static string FreeName(RegisterList list, int[] except, string? asked, string? replaced, int number)
    {
        var standard = RegisterRecord.DefaultName(number);
        // Candidates are tried in order: the name asked for, the replaced register's name (each
        // skipped if empty or a default name, and trimmed), the default name, then the default
        // with "(2)", "(3)" and so on. The sequence is lazy, so counting stops at the first free
        // name.
        foreach (var candidate in new[] { asked, replaced }
            .Where(n => !RegisterRecord.IsDefaultName(n))
            .Select(n => n!.Trim())
            .Concat([standard])
            .Concat(Enumerable.Range(2, int.MaxValue - 1).Select(n => $"{standard} ({n.ToString(System.Globalization.CultureInfo.InvariantCulture)})")))
        {
            if (list.NameTaken(candidate, except) == null) return candidate;
        }
        // Reached only if every counted name up to int.MaxValue is taken.
        throw new InvalidOperationException("No free name left for a new register.");
    }

    private static bool SameCode(string? typed, string code)
        => typed is not null && code.Length > 0
            && string.Equals(Normalise(typed), Normalise(code), StringComparison.Ordinal);

    private static string Normalise(string code)
        => new(code.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray().Select(char.ToUpperInvariant).ToArray());
}
