namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// Tax category master display row
/// </summary>
public sealed record TaxCategoryRow(
    string Name,
    string Treatment,
    bool NeedsCheck);
