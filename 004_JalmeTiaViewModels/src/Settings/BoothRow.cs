using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// One booth in the editable list, plus its current <b>renter</b>.
/// </summary>
/// <remarks>
/// It renders from what the owner keyed here and now, not from the database, so adding a booth shows
/// the new row before anyone saves, and it computes occupancy itself so going from no tenancy to one
/// is how "this booth is rented now" is expressed: just add the tenancy.
/// </remarks>
public sealed partial class BoothRow : ObservableObject
{
	private readonly System.DateOnly _today;
	private readonly System.Func<string, string> _dealer;

	public BoothRow(
		Booth booth,
		System.Collections.Generic.IEnumerable<BoothTenancy> tenancies,
		System.DateOnly today,
		System.Func<string, string>? dealer = null)
	{
		System.ArgumentNullException.ThrowIfNull(booth);
		System.ArgumentNullException.ThrowIfNull(tenancies);
        this._today = today;
        // Without a dealer lookup the renter shows by dealer code, so DealerText and VendorGroup
        // still have a value.
        this._dealer = dealer ?? (static (code) => code);

		this.Id = booth.Id;
        this.Code = booth.Code;
        this.RentText = Money.Format(booth.MonthlyRent);
        this.Description = booth.Description ?? string.Empty;
        this.Active = booth.Active;

        // Each tenancy is wrapped once here; the row edits these wrappers, never the tenancies
        // passed in.
        var rows = new ObservableCollection<TenancyRow>(tenancies.Select(static (t) => new TenancyRow(t)));
        this.Tenancies = rows;

		// Creating one or removing one mutates the collection in place; recompute and tell the view.
		foreach (var row in rows)
		{
            row.PropertyChanged += this.OnTenancyChanged;
		}

        // Only added rows get a handler; removed rows keep theirs, so a removed row that is edited
        // later still triggers a recompute of this booth.
        rows.CollectionChanged += (_, e) =>
        {
			foreach (var row in (e.NewItems ?? System.Array.Empty<object>()).OfType<TenancyRow>())
			{
                row.PropertyChanged += this.OnTenancyChanged;
			}
            this.Touch();
        };

        // The latest tenancy is the bottom row; start with it selected.
        this.SelectedTenancy = rows.LastOrDefault();
	}

	public System.Guid Id { get; }

	[ObservableProperty]
	public partial string Code { get; set; }

	[ObservableProperty]
	public partial string RentText { get; set; }

	[ObservableProperty]
	public partial string Description { get; set; }

	[ObservableProperty]
	public partial bool Active { get; set; }

	[ObservableProperty]
	public partial bool WantsFocus { get; set; }

	public bool IsNew { get; init; }

	public ObservableCollection<TenancyRow> Tenancies { get; }

	[ObservableProperty]
	public partial TenancyRow? SelectedTenancy { get; set; }

	// --- scroll columns: the grouping and the summary sentence ------------

	// A free-text note appended to the summary; not part of the saved booth.
	[ObservableProperty]
	public partial string GroupNote { get; set; } = string.Empty;

	/// <summary>
	/// Rent text that does not parse saves as 0, and a blank description saves as null.
	/// </summary>
	public Booth AsTyped => new(
		this.Id,
		Booth.NormaliseCode(this.Code),
		Infrastructure.NumberText.TryDecimal(this.RentText, out var rent) ? rent : 0m,
		string.IsNullOrWhiteSpace(this.Description) ? null : this.Description.Trim(),
		this.Active);

	/// <summary>
	/// Recomputed on every read against the today fixed at construction; tenancies whose AsTyped
	/// yields null are left out of the occupancy.
	/// </summary>
	public BoothOnDay Status => BoothBoard.On(this.AsTyped, this.Tenancies.Select((t) => t.AsTyped(this.Id, this._today)).OfType<BoothTenancy>(), this._today);

	public string CodeText => Booth.NormaliseCode(this.Code);

	/// <summary>
	/// Text that does not parse is shown as keyed, so a half-typed rent stays visible rather than
	/// turning into 0.
	/// </summary>
	public string RentShown => Infrastructure.NumberText.TryDecimal(this.RentText, out var rent) ? BoothBoard.Amount(rent) : this.RentText;

	public string DealerText => this.Status.Renter is { } renter ? this._dealer(renter.DealerCode) : string.Empty;

	// The grouping keys: whose booth this is, and whether it is free, rented or closed. Booths nobody has
	// (free, closed, and a new booth not yet saved) share one "Nobody" group so they sort together.
	public string VendorGroup => this.DealerText.Length > 0 ? this.DealerText : "Nobody";

	/// <summary>
	/// Any state other than Free or Rented falls into "Closed".
	/// </summary>
	public string StateGroup => this.Status.State switch
	{
		BoothState.Free => "Free",
		BoothState.Rented => "Rented",
		_ => "Closed",
	};

	public string LastText => this.Status.LastText(this._dealer);

	public string StatusText => this.Status.StatusText;

	public bool IsFree => this.Status.State == BoothState.Free;

	public bool IsClosed => this.Status.State == BoothState.Closed;

	// Empty when the booth has no start date to show.
	public string SinceText => this.Status.Since is { } since ? BoothTenancy.Day(since) : string.Empty;

	public string Banner => this.Status.Banner(this._dealer);

	// One sentence: the booth, its rent, its state, who is in it and since when, then the last
	// tenancy and the note.
	public string Summary =>
		$"{this.CodeText}, {this.RentShown} a month, {this.StatusText}" +
		(this.DealerText.Length > 0 ? ", " + this.DealerText : string.Empty) +
		(this.SinceText.Length > 0 ? ", since " + this.SinceText : string.Empty) +
		(this.LastText.Length > 0 ? ". " + this.LastText : string.Empty) +
		(this.GroupNote.Length > 0 ? ". " + this.GroupNote : string.Empty);

	// Every computed property, raised together whenever an input changes.
	private static readonly string[] Computed =
		["Status", "CodeText", "RentShown", "DealerText", "VendorGroup", "StateGroup", "LastText", "StatusText", "IsFree", "IsClosed", "SinceText", "Banner", "Summary", "AsTyped"];

	/// <summary>
	/// Public so a caller can force a refresh after changing something the row cannot observe.
	/// </summary>
	public void Touch()
	{
		foreach (var name in Computed)
		{
			this.OnPropertyChanged(name);
		}
	}

	private void OnTenancyChanged(object? sender, PropertyChangedEventArgs e)
	{
		this.Touch();
	}

	// An edited field changes every computed property.
	protected override void OnPropertyChanged(PropertyChangedEventArgs e)
	{
		System.ArgumentNullException.ThrowIfNull(e);

		base.OnPropertyChanged(e);

		// Touch raises only computed names, none of which is in this list, so it cannot recurse;
		// Tenancies and SelectedTenancy edits go through the handlers instead.
		if (e.PropertyName is nameof(this.Code) or nameof(this.RentText) or nameof(this.Description) or nameof(this.Active) or nameof(this.GroupNote))
		{
			this.Touch();
		}
	}
}
