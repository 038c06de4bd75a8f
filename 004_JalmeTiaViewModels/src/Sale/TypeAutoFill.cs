/*
 * Turns typed text into ranked item-type suggestions from active types only, in three groups with
 * no type repeated: exact matches from ItemType.NamedExactly, then code prefixes in code order,
 * then name or alias word-prefixes in name order. Each type becomes one row, flagged as a code
 * match or not.
 */
using JalmeTia.Core.Sales;
using JalmeTia.Data;

namespace JalmeTia.ViewModels.Sale;

public sealed class TypeAutoFill : AutoFill
{
    private readonly IItemTypeRepository _types;

    public TypeAutoFill(IItemTypeRepository types) => _types = types;

    protected override IEnumerable<AutoFillSuggestion> Rank(string query)
    {
        var all = _types.All().Where(t => t.Active).ToList();
        var byCode = ItemType.NamedExactly(all, query);
        var number = all.Except(byCode).Where(t => t.Code.StartsWith(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(t => t.Code, StringComparer.OrdinalIgnoreCase).ToList();
        var rest = all.Except(byCode).Except(number).Where(t => WordStartsWith(t.Name, query) || (t.Aliases?.WordStartsWith(query) ?? false))
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // An exact match counts as a code match only when its normalised code equals the
        // normalised query.
        return byCode.Select(t => Row(t, ItemType.NormaliseCode(t.Code) == ItemType.NormaliseCode(query), query))
            .Concat(number.Select(t => Row(t, true, query))).Concat(rest.Select(t => Row(t, false, query)));
    }

    /// <summary>
    /// Only aliases of active types count.
    /// </summary>
    protected override bool IsOtherNameExactly(string typed) => _types.All().Any(t => t.Active && (t.Aliases?.Has(typed) ?? false));

    private static AutoFillSuggestion Row(ItemType t, bool byCode, string query)
    {
        // A row not matched by code and with no name word starting with the query came in through
        // an alias, so the first matching alias is shown in brackets.
        var isAlias = !byCode && !WordStartsWith(t.Name, query);
        var shownAs = isAlias
            ? t.Aliases?.Names.FirstOrDefault(n => AliasList.Of(new[] { n }).Has(query) || AliasList.Of(new[] { n }).WordStartsWith(query))
            : null;
        return new AutoFillSuggestion(t, t.Code, shownAs is null ? t.Name : $"{t.Name} (also: {shownAs})", string.Empty, string.Empty, byCode, string.Empty);
    }
}
