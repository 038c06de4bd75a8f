namespace JalmeTia.Core.Tax;

/// <summary>A kind of goods that the tax rules treat alike.</summary>
public sealed record TaxCategory(string Id, string Name)
{
    /// <summary>The category every catalog item falls into until its own is used.</summary>
    public const string General = "general";

    /// <summary>A starting point to edit, not a claim that these are the rules here.</summary>
    public static IReadOnlyList<TaxCategory> Defaults { get; } =
    [
        new(General, "General merchandise"),
        new("clothing", "Clothing and footwear"),
        new("formal-wear", "Formal wear"),
        new("fur", "Fur clothing"),
        new("sports-clothing", "Sporting and athletic clothing"),
        new("food-grocery", "Food (not ready to eat)"),
        new("food-prepared", "Prepared food"),
        new("candy-gum", "Candy and gum"),
        new("soft-drinks", "Soft drinks"),
        new("books", "Books"),
        new("religious-publications", "Bibles and religious publications"),
        new("newspapers-magazines", "Newspapers and magazines"),
        new("services", "Services")
    ];
}

/// <summary>Where a profile came from, shown on its page for someone who wants to check it.</summary>
public sealed record TaxSource(string Title, string Url);
