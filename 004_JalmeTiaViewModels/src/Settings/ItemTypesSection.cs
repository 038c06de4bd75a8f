using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Store;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Settings;

public sealed partial class LineFieldChoice : ObservableObject
{
	public LineFieldChoice(LineField field, LineFieldRule rule, string? name = null)
	{
		ArgumentNullException.ThrowIfNull(rule);
		Field = field;
		Required = rule.Required;
		// Even a rule that hides the type loads as shown.
		Shown = rule.IsShown || field == LineField.Type; // the type is the one field that cannot go away
		NameText = name ?? string.Empty;
	}

	public LineField Field { get; }

	/// <summary>What the field is called on the register's screens; blank means Dealer.</summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(Label), nameof(NameProblem))]
	public partial string NameText { get; set; }
	public string Label => CanBeNamed && !string.IsNullOrWhiteSpace(NameText) ? NameText.Trim() : LineFieldSettings.Label(Field);
	public bool CanBeNamed => Field == LineField.Dealer;
	public static string NameHint => "What the field is called on the register's screens. Blank means Dealer. Up to 20 characters.";
	public string? NameProblem => CanBeNamed ? LineFieldSettings.DealerLabelProblem(NameText) : null;

	public static IReadOnlyList<Choice<int>> Modes { get; } = new[]
	{
		new Choice<int>(0, "Not shown"),
		new Choice<int>(1, "Shown, may be left blank"),
		new Choice<int>(2, "Shown, must be filled"),
	};
	/// <summary>The "Not shown" choice is left out for the type, which is never hidden, so the box
	/// offers only what the field can be.</summary>
	public IReadOnlyList<Choice<int>> FieldModes => Field == LineField.Type
		? Modes.Skip(1).ToList() : Modes;

	public Choice<int> Mode
	{
		// Required is checked first because a required field is always shown too; this gives index
		// 2, then 1 for shown, then 0.
		get => Modes[Required ? 2 : Shown ? 1 : 0];
		set
		{
			ArgumentNullException.ThrowIfNull(value);
			Required = value.Value == 2;
			// Picking "Not shown" for the type still leaves it shown, matching the
			// constructor and OnShownChanged.
			Shown = value.Value >= 1 || Field == LineField.Type;
			// Raised by hand because this setter has no backing field of its own; Required and
			// Shown raise Mode too, so it may be raised more than once.
			OnPropertyChanged();
		}
	}

	/// <summary>Shown and not Required means it may be left blank; a required field or the type
	/// cannot be hidden.</summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(Mode))]
	public partial bool Shown { get; set; }
	/// <summary>
	/// Setting Shown back to true inside its own change handler undoes any attempt to hide a
	/// required field or the type.
	/// </summary>
	partial void OnShownChanged(bool value) { if (!value && (Required || Field == LineField.Type)) Shown = true; }

	/// <summary>Required is always shown too.</summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(ShownCanChange), nameof(Mode))]
	public partial bool Required { get; set; }
	/// <summary>
	/// Turning Required off leaves Shown as it is, so the field stays shown, may be left blank.
	/// </summary>
	partial void OnRequiredChanged(bool value) { if (value) Shown = true; }
	public bool ShownCanChange => !Required && Field != LineField.Type;
}

/// <summary>One item type as a row of the section: its code, name, other names, tax code, and whether it
/// is turned on and the default type.</summary>
public sealed partial class ItemTypeRow : ObservableObject
{
	private Choice<string> _selectedTaxCode = null!;

	public ItemTypeRow(ItemType type, bool saved = true, IReadOnlyList<Choice<string>>? taxCodes = null)
	{
		ArgumentNullException.ThrowIfNull(type);
		Id = type.Id;
		CodeFixed = saved;
		SavedCode = type.Code;
		Code = type.Code;
		Name = type.Name;
		Active = type.Active;
		LoadedTaxCode = type.TaxCategory;
		OtherNames = type.Aliases?.Text ?? string.Empty;
		// With no codes given the list still has one entry, so TaxCodes[0] below always exists and
		// the null value stands for the company default.
		var codes = taxCodes is { Count: > 0 } ? taxCodes : new[] { new Choice<string>(null, "Company default") };
		// A type that names a Tax Code the company no longer carries still shows it, so picking another
		//   code, or the default, is how it is set right.
		if (type.TaxCategory is { } own && !codes.Any(c => Same(c.Value, own)))
			codes = [.. codes, new(own, NotTheCompanys(own))];
		TaxCodes = codes;
		// Matching ignores case, so a loaded "vat" selects a listed "VAT"; a row with no tax code
		// of its own selects the entry whose value is null when there is one, otherwise the first
		// entry.
		_selectedTaxCode = TaxCodes.FirstOrDefault(c => Same(c.Value, type.TaxCategory)) ?? TaxCodes[0];
	}

	public Guid Id { get; }
	/// <summary>Whether the type is already on record under <see cref="SavedCode"/>.</summary>
	public bool CodeFixed { get; }
	public string SavedCode { get; }
	[ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))] public partial string Code { get; set; }
	[ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))] public partial string Name { get; set; }

	/// <summary>Other names the type goes by, as typed; parsed into a list when the type is built.</summary>
	[ObservableProperty] public partial string OtherNames { get; set; }
	[ObservableProperty, NotifyPropertyChangedFor(nameof(Status), nameof(Summary))] public partial bool Active { get; set; }

	/// <summary>Turned on when the row should take the focus.</summary>
	[ObservableProperty] public partial bool WantsFocus { get; set; }
	[ObservableProperty, NotifyPropertyChangedFor(nameof(Status), nameof(Summary))]
	public partial bool IsDefault { get; set; }

	public string Summary => string.Join(", ", new[]
	{
		$"{Code} {Name}".Trim(),
		"Tax Code " + TaxCodeText,
		IsDefault ? "the default type" : string.Empty,
		Active ? string.Empty : "turned off",
	}.Where(t => t.Length > 0));

	public string Status => string.Join(" ", new[]
	{
		IsDefault ? "(default)" : string.Empty,
		Active ? string.Empty : "(off)",
	}.Where(t => t.Length > 0));

	public string? LoadedTaxCode { get; }
	/// <summary>The tax codes the row can pick from, including the one it was loaded with.</summary>
	public IReadOnlyList<Choice<string>> TaxCodes { get; }

	public Choice<string> SelectedTaxCode
	{
		get => _selectedTaxCode;
		// A null pick is ignored so TaxCodeText and Summary can always read the label.
		set { if (value is not null && SetProperty(ref _selectedTaxCode, value)) { OnPropertyChanged(nameof(TaxCodeText)); OnPropertyChanged(nameof(Summary)); } }
	}
	public string TaxCodeText => SelectedTaxCode.Label;
	/// <summary>What this type's items are taxed as — set from the section's <see cref="ItemTypesSectionViewModel.ShowTreatments"/>.</summary>
	[ObservableProperty] public partial string Treatment { get; set; } = string.Empty;

	/// <summary>
	/// When the pick matches the loaded code apart from case, the loaded spelling is kept, so a row
	/// that was not changed saves its code exactly as it was.
	/// </summary>
	public string? TaxCategory => Same(SelectedTaxCode.Value, LoadedTaxCode) ? LoadedTaxCode : SelectedTaxCode.Value;

	/// <summary>
	/// The code is normalised and the name trimmed here, so the row keeps what was typed until the
	/// type is built.
	/// </summary>
	public ItemType ToType() => new ItemType(ItemType.NormaliseCode(Code), Name.Trim(), Active, TaxCategory)
	{
		Id = Id,
		Aliases = AliasList.Parse(OtherNames)
	}.Normalised();

	private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
	public static string NotTheCompanys(string code) => $"{code} (not one of the company's Tax Codes)";
}
