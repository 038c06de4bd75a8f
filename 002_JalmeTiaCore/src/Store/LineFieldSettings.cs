using System.Text.Json.Serialization;
using JalmeTia.Core.Payments;

namespace JalmeTia.Core.Store;

/// <summary>
/// The line options a company turns on for itself — which of a line's small fields show
/// (the item's type, the vendor's own code, the inventory number), which of those a line
/// must be given, the name the vendor-code field carries, and how a line's discount may be
/// written. A company that never opens its settings keeps <see cref="Default"/>.
/// </summary>
public sealed record LineFieldSettings
{
    /// <summary>the name a company that never changed it sees for the vendor's code.</summary>
    public const string DefaultDealerLabel = "Dealer";

    /// <summary>how long a company's name for the vendor's code may run — past this it is refused.</summary>
    public const int DealerLabelMaxLength = 20;

    /// <summary>every option the settings cover, as it reads in a list of them.</summary>
    public static IReadOnlyList<LineField> All { get; } = [LineField.InventoryNumber, LineField.Dealer, LineField.Type];

    /// <summary>
    /// A settings file with none of these options written reads back as the same values Default
    /// holds, since every property carries its own starting value.
    /// </summary>
    public LineFieldSettings() { }

    /// <summary>what a company that never opened these settings has.</summary>
    public static LineFieldSettings Default { get; } = new();

    /// <summary>whether the item's type is offered as a choice, and whether a line must say one.</summary>
    public LineFieldRule Type { get; init; } = new(true, false);

    /// <summary>whether the vendor's code shows on a line, and whether it must be given.</summary>
    public LineFieldRule Dealer { get; init; } = new(false, false);

    /// <summary>
    /// the word the company calls the vendor's code by. Blank means the company never changed
    /// it and <see cref="DealerName"/> reads "Dealer"; only the caption changes, never what the
    /// field holds.
    /// <para>
    /// Stored as typed; what is shown belongs to <see cref="Name"/>, which trims.
    /// <see cref="DealerLabelProblem"/> refuses a name past <see cref="DealerLabelMaxLength"/>.
    /// </para>
    /// </summary>
    public string DealerLabel { get; init; } = string.Empty;

    /// <summary>
    /// the refusal to give the vendor's code that name, or null for a name a company can put
    /// there — a name that is too long, or one the card-number filter refuses.
    /// </summary>
    public static string? DealerLabelProblem(string? text)
    {
        // The length is measured after trimming, so spaces typed around a name never count against
        // the twenty characters; Name trims the same way before showing it.
        string trimmed = (text ?? string.Empty).Trim();
        // A name of exactly DealerLabelMaxLength characters passes; one character more is refused
        // before the card-number filter runs.
        if (trimmed.Length > DealerLabelMaxLength)
            return $"The Dealer field's name holds at most {DealerLabelMaxLength} characters.";
        // The filter takes a span of texts, so the single trimmed name is wrapped as a one-item
        // span.
        ReadOnlySpan<string> texts = [trimmed];
        return CardNumberFilter.RefusalFor(texts);
    }

    /// <summary>whether the inventory number shows on a line, and whether it must be given.</summary>
    public LineFieldRule InventoryNumber { get; init; } = new(true, false);

    /// <summary>
    /// how a line's discount may be written — as a percent, in dollars, either of them, or not
    /// at all.
    /// </summary>
    public LineDiscountMode Discount { get; init; } = LineDiscountMode.Both;

    /// <summary>whether a line's discount may be written as a percent.</summary>
    [JsonIgnore] public bool PercentDiscountAllowed => Discount is LineDiscountMode.Both or LineDiscountMode.PercentOnly;

    /// <summary>whether a line's discount may be a dollar amount — see <see cref="PercentDiscountAllowed"/>.</summary>
    [JsonIgnore] public bool DollarDiscountAllowed => Discount is LineDiscountMode.Both or LineDiscountMode.DollarsOnly;

    /// <summary>
    /// whether an operator may type a discount into a line at all — false only when the
    /// company turned discounts off (<see cref="LineDiscountMode.Disabled"/>).
    /// </summary>
    [JsonIgnore] public bool DiscountTypable => Discount != LineDiscountMode.Disabled;

    /// <summary>
    /// Why a discount of this percent and these dollars may not be written onto a line under
    /// this mode, or null where it may. A vendor's own sale — its percent and no dollars — is
    /// never refused.
    /// </summary>
    public static string? DiscountRefusal(LineDiscountMode mode, decimal percent, decimal dollars, decimal? vendorSalePercent) =>
        mode switch
        {
            LineDiscountMode.PercentOnly when dollars != 0 =>
                "Not posted: this company gives percent discounts only, not dollars. Type a percent.",
            LineDiscountMode.DollarsOnly when percent != 0 && !(dollars == 0 && percent == vendorSalePercent) =>
                "Not posted: this company gives discounts in dollars only, not a percent. Type dollars with a $ first ($5).",
            LineDiscountMode.Disabled when (percent != 0 || dollars != 0) && !(dollars == 0 && percent == vendorSalePercent) =>
                "Not posted: discounts are turned off for this company (Settings > Features). Only a vendor's own sale applies.",
            _ => null
        };

    /// <summary>the rule a company gave one option; the item's type always counts as shown.</summary>
    public LineFieldRule For(LineField field) => field switch
    {
        LineField.Type => new LineFieldRule(true, Type.Required),
        LineField.Dealer => Dealer,
        LineField.InventoryNumber => InventoryNumber,
        _ => throw new ArgumentOutOfRangeException(nameof(field), field, "Not a line field.")
    };

    /// <summary>a copy of these settings with one option's rule replaced; the item's type takes
    /// only whether it is required and stays shown.</summary>
    public LineFieldSettings With(LineField field, LineFieldRule rule) => field switch
    {
        LineField.Type => Type.Required == rule.Required ? this : this with { Type = new LineFieldRule(true, rule.Required) },
        LineField.Dealer => this with { Dealer = rule },
        LineField.InventoryNumber => this with { InventoryNumber = rule },
        _ => throw new ArgumentOutOfRangeException(nameof(field), field, "Not a line field."),
    };

    /// <summary>whether the option shows on a line at all.</summary>
    public bool IsShown(LineField field) => For(field).IsShown;

    /// <summary>whether a line must be given this one before it may be kept.</summary>
    public bool IsRequired(LineField field) => For(field).Required;

    /// <summary>the name an option goes by before a company renames anything.</summary>
    public static string Label(LineField field) => field switch
    {
        LineField.Type => "Type",
        LineField.Dealer => DefaultDealerLabel,
        LineField.InventoryNumber => "Inventory #",
        _ => field.ToString()
    };

    /// <summary>
    /// the name an option goes by — the vendor's code goes by the company's own
    /// <see cref="DealerLabel"/>, trimmed, where it set one.</summary>
    public string Name(LineField field) =>
        field == LineField.Dealer && !string.IsNullOrWhiteSpace(DealerLabel) ? DealerLabel.Trim() : Label(field);

    /// <summary>the word this company calls the vendor's own code by.</summary>
    [JsonIgnore] public string DealerName => Name(LineField.Dealer);
}
