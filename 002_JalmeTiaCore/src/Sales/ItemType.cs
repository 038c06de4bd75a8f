namespace JalmeTia.Core.Sales;

/// <summary>
/// Item types within a sale. Sales carry the code.
/// </summary>
public sealed record ItemType(string Code, string Name, bool Active = true, string? TaxCategory = null)
{
    // The identity the server keys on.
    public Guid Id { get; init; } = Guid.Empty;

    // What else this type is called, and what is typed to reach it.
    public AliasList? Aliases { get; init; }

    public bool Matches(string? text)
    {
        // Blank or null text matches every type, so an empty filter hides nothing.
        var needle = text?.Trim() ?? string.Empty;
        if (needle.Length == 0)
            return true;

        return Code.StartsWith(needle, StringComparison.OrdinalIgnoreCase)
               || Name.Contains(needle, StringComparison.OrdinalIgnoreCase)
               || (Aliases?.Contains(needle) ?? false);
    }

    /// <summary>The types a typed name picks out exactly: the one with that code first, then those that have it as an alias.</summary>
    public static IReadOnlyList<ItemType> NamedExactly(IEnumerable<ItemType> types, string? text)
    {
        ArgumentNullException.ThrowIfNull(types);
        var name = text?.Trim() ?? string.Empty;
        if (name.Length == 0)
            return Array.Empty<ItemType>();

        var list = types.ToList();
        var byCode = Pick(list, name);
        var byAlias = list
            .Where(x => x.Aliases?.Has(name) ?? false)
            .OrderBy(x => x.Code, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Id);
        // The code match leads; DistinctBy drops it again when it also lists the name as an alias.
        return (byCode is not null ? new[] { byCode } : Array.Empty<ItemType>())
            .Concat(byAlias)
            .DistinctBy(x => x.Id)
            .ToList();
    }

    /// <summary>This type as an alias owner: its id, code, a "CODE (Name)" label and its aliases.</summary>
    public AliasOwner AsAliasOwner() => new(Id, Code, NormaliseCode(Code) + " (" + Name.Trim() + ")", Aliases);

    /// <summary>
    /// Picks by code deterministically when a code is listed more than once: the active record
    /// over an inactive one sharing the code, ties on Id, whatever order the type list came back in.
    /// </summary>
    public static ItemType? Pick(IEnumerable<ItemType> types, string? code)
    {
        ArgumentNullException.ThrowIfNull(types);
        var wanted = NormaliseCode(code ?? string.Empty);
        return types
            .Where(t => NormaliseCode(t.Code) == wanted)
            .OrderByDescending(t => t.Active)
            .ThenBy(t => t.Id)
            .FirstOrDefault();
    }

    /// <summary>The type codes the till filter on inventory should show: what you typed, by any other name.</summary>
    public static IReadOnlySet<string> CodesMatching(IEnumerable<ItemType> types, string? text)
    {
        ArgumentNullException.ThrowIfNull(types);
        // Blank text gives an empty set, though Matches would accept every type.
        return string.IsNullOrWhiteSpace(text)
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : types.Where(t => t.Matches(text)).Select(t => NormaliseCode(t.Code)).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Codes compare trimmed and upper-cased, so " ab " and "AB" are the same code.
    /// </summary>
    public static string NormaliseCode(string? code) => (code ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>The codes that more than one active type shares, each with its types in Id order.</summary>
    public static IReadOnlyList<ItemTypeDuplicate> Duplicates(IEnumerable<ItemType> types)
    {
        ArgumentNullException.ThrowIfNull(types);

        return types
            .GroupBy(t => NormaliseCode(t.Code))
            .Where(g => g.Count(t => t.Active) > 1)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new ItemTypeDuplicate(g.Key, g.OrderBy(t => t.Id).ToList()))
            .ToList();
    }

    /// <summary>
    /// The records that differ between the two lists, normalised; empty when the save has nothing to do.
    /// </summary>
    public static IReadOnlyList<ItemType> ChangesFrom(IEnumerable<ItemType> before, IEnumerable<ItemType> after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        // Before-records sharing an id collapse to the first, so duplicate ids never throw here.
        var was = before.GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First());
        // A record is a change when its id is new or its normalised form differs from the stored
        // one normalised, so edits that only add spaces or change case list nothing.
        return after.Select(t => t.Normalised()).Where(t => !was.TryGetValue(t.Id, out var previous) || previous.Normalised() != t).ToList();
    }

    /// <summary>Why a changed list cannot be saved, or null: ids present, codes fixed and unique, aliases sound.</summary>
    public static string? Problem(IEnumerable<ItemType> stored, IEnumerable<ItemType> changes)
    {
        ArgumentNullException.ThrowIfNull(stored);
        ArgumentNullException.ThrowIfNull(changes);

        var storedList = stored.ToList();
        var changed = changes.Select(t => t.Normalised()).ToList();
        foreach (var type in changed)
        {
            if (type.Id == Guid.Empty)
                return $"Item type {type.Code} has no id.";
            if (type.Code.Length == 0 || type.Name.Length == 0)
                return "An item type needs a code and a name.";
            if (type.Aliases?.Problem() is { } aliasProblem)
                return $"Item type {type.Code}: {char.ToLowerInvariant(aliasProblem[0])}{aliasProblem[1..]}";

            var existing = storedList.FirstOrDefault(t => t.Id == type.Id);
            if (existing is { } e && NormaliseCode(e.Code) != type.Code)
                return $"Item type {NormaliseCode(e.Code)}'s code is fixed once saved: old sales carry it.";
            // Only a new type is checked for a taken code, against both stored and other changed
            // records; an existing type's code cannot change, per the check above.
            if (existing is null && storedList.Concat(changed).Any(t => t.Id != type.Id && NormaliseCode(t.Code) == type.Code))
                return $"There is already an item type {type.Code} (it may have come from the other register). Pick another code.";

            // Aliases are checked against the stored list with edited records swapped for their
            // changed form, leaving out the type itself.
            var others = storedList.Where(t => changed.All(c => c.Id != t.Id)).Concat(changed).Where(t => t.Id != type.Id).Select(t => t.AsAliasOwner());
            if (AliasList.Clash(type.AsAliasOwner(), existing?.Aliases, isNew: existing is null, others, "item type") is { } clash)
                return clash;
        }
        return null;
    }

    /// <summary>The stored form: the trimmed name and code, then the aliases normalised with both folded in.</summary>
    public ItemType Normalised() => this with { Code = NormaliseCode(Code), Name = (Name ?? string.Empty).Trim(), Aliases = AliasList.Of(Aliases?.Names, NormaliseCode(Code), (Name ?? string.Empty).Trim()) };

    /// <summary>
    /// Whether a sale must name an item type: true when some type is active.
    /// </summary>
    public static bool Required(IEnumerable<ItemType> types)
    {
        ArgumentNullException.ThrowIfNull(types);
        return types.Any(t => t.Active);
    }

    /// <summary>The active type with the given id, never a retired one; null without an id.</summary>
    public static ItemType? Default(IEnumerable<ItemType> types, Guid? id)
    {
        ArgumentNullException.ThrowIfNull(types);
        if (id is not { } wanted)
            return null;
        // An id naming only an inactive type gives null.
        return types.FirstOrDefault(t => t.Id == wanted && t.Active);
    }
}

/// <summary>An item type code that more than one active type shares.</summary>
public sealed record ItemTypeDuplicate(string Code, IReadOnlyList<ItemType> Types)
{
    public string Describe() =>
        $"Item type {Code} is on the list {Types.Count} times ({string.Join(", ", Types.Select(t => t.Name))}) - the two " +
        $"registers each added it while they were apart. The register uses {ItemType.Pick(Types, Code)!.Name}. Turn the other off.";
}
