using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace JalmeTia.Core.Tax;

/// <summary>
/// The schedules this build ships with, read from the assembly.
///
/// They are embedded rather than found on disk, so a till always carries the
/// schedules it was built with.
/// </summary>
public sealed class TaxProfileCatalog
{
    /// <summary>Where the schedules live within the assembly.</summary>
    public const string ResourcePrefix = "JalmeTia.Core.Tax.Profiles.";

    /// <summary>
    /// The stored form of a profile's text: compact, and holding only the
    /// members that are read back from a profile file.
    ///
    /// Values worked out from the others, such as the display name, are left
    /// out, so the fingerprint taken over this text changes only when what is
    /// stored does.
    /// </summary>
    public static string Canonical(TaxProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return JsonSerializer.Serialize(profile, CanonicalOptions);
    }

    /// <summary>Drops every member that cannot be set when a profile is read, so
    /// the canonical text carries only what is stored.</summary>
    private static void StoredOnly(JsonTypeInfo info)
    {
        // Only object contracts have properties to trim; lists, strings and numbers pass through
        // unchanged.
        if (info.Kind != JsonTypeInfoKind.Object)
        {
            return;
        }

        // Walks backwards so that RemoveAt does not shift the properties still to be checked.
        for (var index = info.Properties.Count - 1; index >= 0; index--)
        {
            // A member with no setter, such as DisplayName, is worked out rather than read, so it
            // stays out of the canonical text and cannot move the fingerprint.
            if (info.Properties[index].Set is null)
            {
                info.Properties.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// The short, stable name of a profile's schedule - the value the operator
    /// checks against the paper, and the one a receipt can carry.
    /// </summary>
    public static string Fingerprint(TaxProfile profile) =>
        Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(Canonical(profile))))[..12];

    /// <summary>A catalogue over already-parsed profiles.</summary>
    public TaxProfileCatalog(IEnumerable<TaxProfile> profiles)
    {
        ArgumentNullException.ThrowIfNull(profiles);

        var ordered = new List<TaxProfile>();
        // Sorting by ordinal name makes the list independent of resource order and culture, so
        // every till shows the same order.
        ordered.AddRange(profiles.OrderBy(static p => p.Name, StringComparer.Ordinal));
        Profiles = ordered.AsReadOnly();

        // Structure is checked before duplicate ids, so a broken profile is reported even when its
        // id is also repeated.
        foreach (var profile in Profiles)
        {
            if (Structure(profile) is { } problem)
            {
                throw new TaxProfileException($"Tax profile {profile.Id}: {problem}");
            }
        }

        // Ids compare case-insensitively here as in Find, so "A" and "a" would be the same profile
        // and are refused.
        if (Profiles.GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1) is { } dup)
        {
            throw new TaxProfileException($"Two tax profiles have the ID {dup.Key}.");
        }
    }

    /// <summary>Every schedule this version ships with, Verified or not.</summary>
    public static TaxProfileCatalog Builtin => BuiltinCatalog.Value;

    /// <summary>Every profile, ordered by name so the list is the same on every till.</summary>
    public IReadOnlyList<TaxProfile> Profiles { get; }
    /// <summary>The profile with this id, or null. Id-based because that is what a config
    /// value and a receipt carry; a name can change, an id does not.</summary>
    public TaxProfile? Find(string id) =>
        Profiles.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Reads one profile from its JSON, with every refusal named.</summary>
    public static TaxProfile Parse(string json)
    {
        try
        {
            // A JSON literal null deserializes to null rather than throwing, and is reported as an
            // empty file.
            return JsonSerializer.Deserialize<TaxProfile>(json, JsonOptions)
                ?? throw new TaxProfileException("The profile file is empty.");
        }
        catch (JsonException e)
        {
            // Only JsonException is wrapped; any other exception from deserialization passes
            // through unchanged.
            throw new TaxProfileException($"The profile file is not valid: {e.Message}", e);
        }
    }

    /// <summary>
    /// The structural complaint about a profile, or null when it is sound.
    ///
    /// This checks that the tax can be computed at all - that every rate names a
    /// body the profile declared and every category's own rate exists - not that
    /// the rates are correct, which is the one question the code cannot answer and
    /// the verification trail exists for.
    /// </summary>
    public static string? Structure(TaxProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        if (string.IsNullOrWhiteSpace(profile.Id) || string.IsNullOrWhiteSpace(profile.Name))
        {
            return "it needs an id and a name.";
        }

        // A no-sales-tax profile may have no locations, since its tax is always zero.
        if (!profile.NoSalesTax && profile.Locations.Count == 0)
        {
            return "it has no locations.";
        }

        // Every rate must name a declared body and be a percentage from 0 to 100.
        foreach (var rate in profile.Locations.SelectMany(l => l.ZoneList
                    .Select(z => z.Rates).Prepend(l.Rates))
                .Concat(profile.Categories
                    .Where(c => c.Rates is not null).Select(c => c.Rates!))
                .Concat(profile.Categories.SelectMany(c => c.ConditionList)
                    .Where(c => c.Rates is not null).Select(c => c.Rates!))
                .SelectMany(r => r))
        {
            if (profile.Authority(rate.Authority) == null)
            {
                return $"a rate names the authority {rate.Authority}, "
                    + "which the profile does not list.";
            }
            if (rate.Percent is < 0 or > 100)
            {
                return $"the rate for {rate.Authority} is not a "
                    + "percentage from 0 to 100.";
            }
        }

        // A category taxed at its own rate must say what that rate is, in the
        // default case and in every threshold case alike.
        foreach (var category in profile.Categories)
        {
            // The default rate counts only when the category itself is OwnRate; threshold cases
            // are checked on their own treatment.
            IEnumerable<IReadOnlyList<TaxRateEntry>?> own =
                category.Treatment == TaxTreatment.OwnRate ? [category.Rates] : [];
            var thresholdRates = category.ConditionList
                .Where(c => c.Then == TaxTreatment.OwnRate).Select(c => c.Rates);

            // A null list and an empty one are refused alike, since either leaves nothing to
            // charge.
            if (own.Concat(thresholdRates).Any(r => r is null || r.Count == 0))
            {
                return $"the category {category.Category} is taxed at its own rate but gives none.";
            }
        }

        // A bracket table must belong to a declared body and be sound in itself.
        foreach (var table in profile.Brackets ?? [])
        {
            if (profile.Authority(table.Authority) == null)
            {
                return $"a bracket table names the authority {table.Authority}, "
                    + "which the profile does not list.";
            }

            if (table.Problem() is { } bracket)
            {
                return $"the {table.Authority} {table.Percent}% bracket table: {bracket}";
            }
        }

        return null;
    }

    // ---- built-ins -------------------------------------------------------

    private static readonly Lazy<TaxProfileCatalog> BuiltinCatalog = new(LoadBuiltin);

    private static TaxProfileCatalog LoadBuiltin()
    {
        var assembly = typeof(TaxProfileCatalog).Assembly;

        var profiles = new List<TaxProfile>();
        // Resources are read in ordinal name order, so the first failure reported is the same on
        // every build.
        foreach (var name in assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                        && n.EndsWith(".json", StringComparison.Ordinal))
            .Order(StringComparer.Ordinal))
        {
            // A resource listed by name but with no stream is treated as a fault, not skipped.
            using var stream = assembly.GetManifestResourceStream(name)
                ?? throw new TaxProfileException($"The built-in tax profile {name} could not be read.");
            using var reader = new StreamReader(stream);

            try
            {
                profiles.Add(Parse(reader.ReadToEnd()));
            }
            catch (TaxProfileException e)
            {
                // The resource name is prefixed so the message says which shipped file was
                // refused.
                throw new TaxProfileException($"{name}: {e.Message}", e);
            }
        }

        // The constructor's structural and duplicate checks run here too, so one bad built-in
        // fails the whole catalogue.
        return new TaxProfileCatalog(profiles);
    }

    /// <summary>
    /// Web defaults make property names camelCase and case-insensitive on read.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        AllowOutOfOrderMetadataProperties = true,
        // Unknown properties are refused rather than skipped.
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The profile options, compact and limited to the stored members - the form
    /// every fingerprint is taken over.
    /// </summary>
    public static JsonSerializerOptions CanonicalOptions { get; } = new(JsonOptions)
    {
        WriteIndented = false,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { StoredOnly } },
    };
}
