namespace JalmeTia.Core.Sales;

/// <summary>
/// Other names a till operator can type or scan instead of a record's code: a product's receipt name, a place's
/// abbreviations, a brand's nicknames, the staff's initials.
/// <para>
/// IMMUTABLE and normalised once: each name tidied, blanks dropped, duplicates (by <see cref="Key"/>) and the record's own
/// codes left out, the rest kept in the order typed. Empty is represented by NULL, never by an empty list. The stored form is
/// one ', '-joined line (<see cref="Text"/>); <see cref="Parse"/> reads it back, and anything a person typed with commas,
/// semicolons or line breaks (<see cref="Separators"/>). Names are compared through <see cref="Key"/>.
/// </para>
/// </summary>
public sealed class AliasList : IEquatable<AliasList>
{
    /// <summary>The longest a name may be (characters).</summary>
    public const int MaxLength = 40;

    /// <summary>The most names a list may hold.</summary>
    public const int MaxCount = 20;

    /// <summary>What <see cref="Parse"/> splits on: commas, semicolons and line breaks.</summary>
    public static readonly char[] Separators = [',', ';', '\n', '\r'];

    /// <summary>Where <see cref="WordStartsWith"/> breaks a name into words - so 'indigo' meets <c>Olive &amp; Indigo</c>.</summary>
    private static readonly char[] WordBreaks = [' ', '&', '-', ',', '.', '/', '\'', '(', ')'];

    private AliasList(IReadOnlyList<string> names) => Names = names;

    /// <summary>The names, in the order typed.</summary>
    public IReadOnlyList<string> Names { get; }

    /// <summary>One line, ', '-joined - how the list is stored and shown.</summary>
    public string Text => string.Join(", ", Names);

    /// <summary>The normalised list of these names - NULL when none is left after dropping blanks, the codes and the duplicates.</summary>
    public static AliasList? Of(IEnumerable<string>? names, params string[] own)
    {
        if (names is null) return null;
        // The record's own codes go into the same set that catches duplicates, so a name equal to
        // a code is dropped as if it were a repeat; blank codes are left out so they never reserve
        // the empty key.
        var skip = new HashSet<string>(own.Where(o => !string.IsNullOrWhiteSpace(o)).Select(o => Key(o!)), StringComparer.Ordinal);
        var list = new List<string>();
        foreach (var raw in names)
        {
            var name = Tidy(raw);
            // The set holds keys but the list keeps the tidied name, so the first spelling typed
            // wins: "Nike, NIKE" keeps "Nike" alone.
            if (name.Length > 0 && skip.Add(Key(name))) list.Add(name);
        }
        return list.Count == 0 ? null : new AliasList(list);
    }

    /// <summary>What was stored (or typed) back, one name per comma, semicolon or line break.</summary>
    public static AliasList? Parse(string? text, params string[] own) => Of((text ?? string.Empty).Split(Separators), own);

    /// <summary>What is wrong with the list, ready for the operator - null when it is sound.</summary>
    public string? Problem()
    {
        if (Names.Count > MaxCount) return $"At most {MaxCount} other names - this has {Names.Count}.";
        var long_ = Names.FirstOrDefault(n => n.Length > MaxLength);
        // The cut keeps MaxCount characters of the over-long name (20 of more than 40), so the
        // message quotes a head of it rather than all of it; this slice never runs short, since
        // the name is longer than MaxLength.
        return long_ is null ? null : $"An other name is at most {MaxLength} characters (\"{long_[..MaxCount]}...\" is longer).";
    }

    /// <summary>Whether the given text IS one of the names (compared by <see cref="Key"/>).</summary>
    public bool Has(string? text)
    {
        // Has measures whole names by Key, so " blt " equals "BLT"; a blank text turns into an
        // empty key and matches nothing.
        var key = text is null ? null : Key(text);
        return key is { Length: > 0 } && Names.Any(n => Key(n) == key);
    }

    /// <summary>Whether any name contains the text, case-blind - it finds WHERE TO LOOK, not the record. False for a blank text.</summary>
    public bool Contains(string? text)
    {
        var t = Tidy(text);
        // Contains matches anywhere in a name, so 'ink' meets 'Pink', which WordStartsWith
        // refuses.
        return t is { Length: > 0 } && Names.Any(n => n.Contains(t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether a name, or a word of one, starts with the text, case-blind - so 'BLT' meets 'BLT sandwich' and 'NIKE' Nike,
    /// but 'INK' meets neither.
    /// </summary>
    public bool WordStartsWith(string? text)
    {
        var t = Tidy(text);
        return t is { Length: > 0 } && Names.Any(n =>
            n.StartsWith(t, StringComparison.OrdinalIgnoreCase)
            || n.Split(WordBreaks, StringSplitOptions.RemoveEmptyEntries).Any(w => w.StartsWith(t, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The record a text picks out - ONLY when exactly one record holds it whole (by <see cref="Key"/>) among its other names.
    /// Returns the record and how many matched (counting stops at two), so the operator's message carries the reason.
    /// </summary>
    public static (T? Record, int Matches) Find<T>(IEnumerable<T> records, Func<T, AliasList?> aliases, string? text) where T : class
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(aliases);
        // Take(2) stops the scan at the second match: one hit is enough to pick a record, and two
        // are enough to refuse, so the count is 0, 1 or 2, never the true total.
        var hits = records.Where(r => aliases(r)?.Has(text) is true).Take(2).ToList();
        return hits.Count == 1 ? (hits[0], 1) : (null, hits.Count);
    }

    /// <summary>
    /// What refuses the SAVING of <paramref name="record"/> with its other names - null when nothing.
    /// <paramref name="before"/> is what the record carried BEFORE (its stored other names, or none for a new one); a name
    /// it already had is kept unchecked. Any other name may be neither another record's code nor another record's name,
    /// and a new record's code may not be another record's name.
    /// </summary>
    public static string? Clash(AliasOwner record, AliasList? before, bool isNew, IEnumerable<AliasOwner> others, string what)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(others);
        var theirs = others.Where(o => o.Id != record.Id).ToList();
        // Each name is checked against codes first, then against other records' names, and the
        // first clash found is the one reported; later names are not looked at.
        foreach (var name in record.Aliases?.Names ?? [])
        {
            // A name the record already carried before is kept as it is.
            if (before?.Has(name) is true) continue;
            // Codes are compared through Key too, so a name "abc 1" clashes with a code "ABC  1":
            // trimming, blank collapsing and invariant uppercasing are applied to both sides.
            if (theirs.FirstOrDefault(o => Key(o.Code) == Key(name)) is { } code)
                return $"\"{name}\" is the code of {what} {code.Label}: another name cannot be a {what}'s code.";
            if (theirs.FirstOrDefault(o => o.Aliases?.Has(name) is true) is { } holder)
                return $"\"{name}\" is already another name of {what} {holder.Label}: a name or code may belong to one {what} only.";
        }

        // A new record cannot take a code that is already another record's other name.
        return isNew && theirs.FirstOrDefault(o => o.Aliases?.Has(record.Code) is true) is { } named
            ? $"{Key(record.Code)} is another name of {what} {named.Label}. Pick another code, or take it off {named.Label} first."
            : null;
    }

    /// <summary>
    /// Names claimed by more than one record of a register: every other name (by <see cref="Key"/>) held by two records, or
    /// held by one record and being another's code. Each clash carries the name as its first holder has it and the labels of
    /// all the records claiming it, ordered by their ids; the clashes are ordered by key.
    /// </summary>
    public static IReadOnlyList<AliasClash> Clashes(IEnumerable<AliasOwner> records, string what)
    {
        ArgumentNullException.ThrowIfNull(records);
        var all = records.ToList();
        return [.. all
            .SelectMany(r => (r.Aliases?.Names ?? []).Select(n => (Key: Key(n), Name: n, Owner: r)))
            .GroupBy(a => a.Key, StringComparer.Ordinal)
            .Select(g => (Name: g.First().Name, Owners: g.Select(a => a.Owner)
                .Concat(all.Where(o => Key(o.Code) == g.Key))        // a code counts as a name it can never be
                .DistinctBy(o => o.Id).OrderBy(o => o.Id).ToList()))
            .Where(g => g.Owners.Count > 1)
            .OrderBy(g => Key(g.Name), StringComparer.Ordinal)
            .Select(g => new AliasClash(g.Name, [.. g.Owners.Select(o => o.Label)], what))];
    }

    /// <summary>
    /// The normalised key every lookup and every clash measure use: tidy (trim, collapse the blanks) and uppercase INVARIANT.
    /// </summary>
    public static string Key(string? text) => Tidy(text).ToUpperInvariant();

    /// <summary>One name's tidy form: trimmed, blank runs collapsed to one space.</summary>
    private static string Tidy(string? text) => string.Join(' ', (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>
    /// Equality is ordinal and follows order, so lists differing only in case or order count as
    /// different, though Has would match their names.
    /// </summary>
    public bool Equals(AliasList? other) => other is not null && Names.SequenceEqual(other.Names, StringComparer.Ordinal);

    public override bool Equals(object? obj) => Equals(obj as AliasList);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        // The same ordinal comparer is hashed as is compared, so equal lists always hash alike.
        foreach (var name in Names) hash.Add(name, StringComparer.Ordinal);
        return hash.ToHashCode();
    }

    public override string ToString() => Text;

    /// <summary>
    /// Two nulls are equal, and null never equals a list; since empty is always null, "no names"
    /// compares consistently.
    /// </summary>
    public static bool operator ==(AliasList? left, AliasList? right) => left?.Equals(right) ?? right is null;

    public static bool operator !=(AliasList? left, AliasList? right) => !(left == right);
}

/// <summary>
/// The shape a register record that can be told by other names presents itself in - the code it is stored under and its
/// other names - and what <see cref="AliasList.Clash"/> and <see cref="AliasList.Clashes"/> measure.
/// </summary>
/// <param name="Id">The record's own identifier - a record never clashes with itself.</param>
/// <param name="Code">What the record is stored under.</param>
/// <param name="Label">How a person addresses it in a message - not an alias, so not measured.</param>
/// <param name="Aliases">The other names it scans or types instead, <see cref="AliasList"/>-normalised; null when there are none.</param>
public sealed record AliasOwner(Guid Id, string Code, string Label, AliasList? Aliases);

/// <summary>
/// One name or code more than one record claims, as <see cref="AliasList.Clashes"/> reports it (<see cref="Describe"/>).
/// </summary>
/// <param name="Name">The name, exactly as the first listed owner has it.</param>
/// <param name="Owners">The labels of every record claiming it.</param>
/// <param name="What">What the record is - "product", "brand" - to say it with.</param>
public sealed record AliasClash(string Name, IReadOnlyList<string> Owners, string What)
{
    /// <summary>Worded so the operator can see WHAT is wrong and how to put it right.</summary>
    public string Describe() =>
        $"\"{Name}\" names more than one {What} ({string.Join(" and ", Owners)}) - the two registers each gave it while they were apart. " +
        $"Typing or scanning it lists them all rather than picking one. Take it off all but one.";
}
