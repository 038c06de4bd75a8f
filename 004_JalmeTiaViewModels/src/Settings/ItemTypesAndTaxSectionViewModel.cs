using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Security;
using JalmeTia.Core.Tax;
using JalmeTia.Data;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels.Settings;

/// <summary>The tax part and the item types part together, because a tax code and the item type that names it belong in one conversation. Each part still validates and applies on its own; the types show what the tax part would charge — see <see cref="ItemTypesSectionViewModel.ShowTreatments"/>.</summary>
public sealed class ItemTypesAndTaxSectionViewModel : SettingsSectionViewModel, ISectionKeys
{
	private readonly SettingsSectionViewModel[] _parts;

	public ItemTypesAndTaxSectionViewModel(ISettingsStore settings, IItemTypeRepository types, ActivityLog? log = null, AuthorizationResult? by = null,
		TaxProfileCatalog? catalog = null, Func<DateTimeOffset>? now = null)
	{
		ArgumentNullException.ThrowIfNull(settings);
		ArgumentNullException.ThrowIfNull(types);
		Log = log;
		Tax = new TaxSectionViewModel(settings, catalog, now) { Log = log };
		Types = new ItemTypesSectionViewModel(types, log, by, settings) { Log = log };
		_parts = [Tax, Types];
		// "How it is taxed" lives on the type's own row; a change in the tax preview moves every
		//   row's sentence with it.
		Types.ShowTreatments(Tax.Treat);
		// The row sentences are refreshed before the change is passed on, so anything reacting to
		// the section already sees the new treatments.
		Tax.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(TaxSectionViewModel.Preview)) Types.ShowTreatments(Tax.Treat); PartChanged(e); };
		Types.PropertyChanged += (_, e) => PartChanged(e);
		// Tax keys come before type keys, in the order the parts are listed.
		Keys = [.. Tax.Keys, .. Types.Keys];
	}

	public TaxSectionViewModel Tax { get; }
	public ItemTypesSectionViewModel Types { get; }

	public override string Title => "Item types and tax";
	public override bool OnCards => true;
	public override string SearchTerms => string.Join(" ", new[] { Tax.SearchTerms, Types.SearchTerms }
		.Concat(Tax.Profiles.Select(p => p.Label)).Concat(Tax.Categories.Select(c => c.Name)));

	public IReadOnlyList<RailAction> Keys { get; }

	/// <summary>
	/// The tax part's lease wins only when it is held elsewhere or carries a note, so that warning
	/// is never hidden; otherwise the types part's lease is shown, falling back to the tax part's.
	/// </summary>
	public override RecordLease? ShownLease => Tax.ShownLease is ({ IsHeldElsewhere: true } or { Note.Length: > 0 }) and var t ? t : (Types.ShownLease ?? Tax.ShownLease);
	public override bool ContentEditable => true; // whichever part it leases

	/// <summary>
	/// Share runs first so each part shows with the same authoriser, author and leases as the
	/// section, and LeaseChanged follows so the section's lease reflects what the parts just took.
	/// </summary>
	public override void ShownNow() { Share(); foreach (var p in _parts) p.ShownNow(); LeaseChanged(); }
	public override void ReleaseLeases() { foreach (var p in _parts) p.ReleaseLeases(); }
	public override void UnlockedBy(AuthorizationResult auth) { base.UnlockedBy(auth); foreach (var p in _parts) p.UnlockedBy(auth); }
	protected override void OnLockedChanged() { foreach (var p in _parts) p.Locked = Locked; }
	public override IEnumerable<string> TypedText() => Types.TypedText();

	public override string? Validate() => Tax.Validate() ?? Types.Validate();
	/// <summary>
	/// The tax part is asked only when it can be edited here; the first part to report a move is
	/// the answer, so the types are asked only when the tax part reports none.
	/// </summary>
	public override string? Moved() { Share(); return (Tax.ContentEditable ? Tax.Moved() : null) ?? Types.Moved(); }
	/// <summary>
	/// The tax part is applied only when it can be edited, while the types are always applied;
	/// Share runs first so both save under the section's author and leases.
	/// </summary>
	public override void Apply() { Share(); if (Tax.ContentEditable) Tax.Apply(); Types.Apply(); }

	private void Share() { foreach (var p in _parts) { p.By = By; p.Author = Author; p.Leases = Leases; } }

	private void PartChanged(PropertyChangedEventArgs e)
	{
		if (e.PropertyName is nameof(ShownLease) or nameof(LeaseEditable) or nameof(ContentEditable) or nameof(CanEdit)) LeaseChanged();
	}
}
