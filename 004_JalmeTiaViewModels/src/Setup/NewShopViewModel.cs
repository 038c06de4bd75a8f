using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Tax;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Settings;

namespace JalmeTia.ViewModels.Setup;

/// <summary>
/// The store's details, asked before the first admin's PIN. They are the store's name and
/// address for the receipt, its state and place for the sales tax, and the names of this
/// register and of its first admin.
/// </summary>
public sealed partial class NewShopViewModel : DialogViewModel
{
    public const string Heading = "Tell us about the shop";
    public const string Lead = "Three short parts. Nothing here is final.";
    public const string StoreCard = "The store";
    public const string StoreHelp = "Printed under the name on every receipt.";
    public const string TaxCard = "Sales tax";
    public const string TaxHelp =
        "Decides the tax on every sale. The state's rules are built in.";
    public const string RegisterCard = "This register, and who runs it";
    public const string RegisterHelp =
        "The admin approves things at the register with a PIN, chosen on the next screen.";

    /// <summary>
    /// The source of both the state picker and the tax stamp, carried on by Again.
    /// </summary>
    private readonly TaxProfileCatalog _catalog;

    public override DialogBranding Branding { get; } = new(
        "Start a new shop",
        "Your shop's details",
        "The name on your receipts, where you are for sales tax, and who runs this register first." +
        " Everything here can be changed later in Settings.",
        "Enter goes on once the store's name, its state and the two names are filled in. Esc goes back.",
        SetupFlow.NewShopSteps(2));

    [ObservableProperty] private string _storeName = string.Empty;
    [ObservableProperty] private string _street = string.Empty;
    [ObservableProperty] private string _town = string.Empty;

    /// <summary>The catalogue's tax profiles, as the choices of the state picker.</summary>
    public IReadOnlyList<Choice<string>> States { get; }
    [ObservableProperty] private Choice<string>? _state;
    public ObservableCollection<Choice<string>> Places { get; } = [];
    [ObservableProperty] private Choice<string>? _place;
    /// <summary>
    /// Preset so the register has a name unless it is cleared; it is still checked on accepting.
    /// </summary>
    [ObservableProperty] private string _stationName = "Front counter";
    [ObservableProperty] private string _adminName = string.Empty;
    [ObservableProperty] public partial string? Problem { get; private set; }

    public NewShopViewModel(TaxProfileCatalog? catalog = null)
    {
        // A null catalogue falls back to the built-in one, so the state picker is never without a
        // source.
        _catalog = catalog ?? TaxProfileCatalog.Builtin;
        List<Choice<string>> states = [];
        states.AddRange(_catalog.Profiles.Select(p => new Choice<string>(p.Id, p.DisplayName)));
        // The list is copied once here, so States keeps the profiles as they were at construction.
        States = [.. states];
    }

    public override string Title => "Your shop's details";

    /// <summary>The store's tax settings, stamped with the picked state's profile when there is one.</summary>
    public TaxSettings Tax => new(
        State?.Value ?? string.Empty,
        Place?.Value ?? string.Empty,
        null,
        null,
        "general",
        false,
        false,
        _catalog.Find(State?.Value) is { } profile
            ? TaxProfileStamp.Of(profile, DateTimeOffset.Now,
                (string.IsNullOrWhiteSpace(AdminName) ? "the shop's set-up" : AdminName.Trim()
                    + ", at the shop's set-up"),
                TaxStampReason.SetUp)
            : null);

    /// <summary>
    /// The store's street and town as one multi-line value, cleaned for the receipt.
    /// </summary>
    public string Address =>
        StoreSectionViewModel.CleanAddress($"{Street}\n{Town}");

    protected override string AcceptLabel => "Next: the admin's PIN";

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new RailAction("Enter", AcceptLabel, new RelayCommand(Accept), RailTone.Primary)
        {
            // This lists the same fields that OnAccepting checks.
            Help = "Goes on to the first admin's PIN, once the store's name, its state, this register's name and the admin's name are filled in.",
        },
        new RailAction("Esc", "Back", new RelayCommand(Cancel))
        {
            Help = "Goes back to the three choices; nothing is made. "
                + "The pairing is kept: 1 comes straight back here.",
        },
    ];

    /// <summary>
    /// A fresh one, with what was typed the last time carried onto it, for when the PIN
    /// screen goes back here.
    /// </summary>
    public static NewShopViewModel Again(NewShopViewModel? earlier)
    {
        // A null earlier gives a null catalogue, which the constructor turns into the built-in
        // one.
        NewShopViewModel fresh = new(earlier?._catalog);
        if (earlier is null)
        {
            return fresh;
        }
        fresh.StoreName = earlier.StoreName;
        fresh.Street = earlier.Street;
        fresh.Town = earlier.Town;
        fresh.StationName = earlier.StationName;
        fresh.AdminName = earlier.AdminName;
        // The state is looked up again by value in the fresh list, so a profile no longer in the
        // catalogue leaves it unpicked.
        fresh.State = fresh.States.FirstOrDefault(s => s.Value == earlier.State?.Value);
        // Setting State has already filled Places and picked the first one, so that pick stays
        // when the earlier place is not found.
        fresh.Place = fresh.Places.FirstOrDefault(p => p.Value == earlier.Place?.Value) ?? fresh.Place;
        return fresh;
    }

    protected override bool OnAccepting()
    {
        // The card-number check runs first on every typed text, so its refusal wins over any
        // missing field; after it, the first failing check in order is the one shown.
        Problem = CardNumberFilter.RefusalFor([StoreName, Street, Town, StationName, AdminName])
            ?? (string.IsNullOrWhiteSpace(StoreName)
                ? "Type the store's name: it goes at the top of every receipt."
                : State is null || Place is null
                    ? "Choose the store's state and where in it the store is: it decides the sales tax."
                    : RegistersSectionViewModel.NameProblem(StationName) is { } stationProblem
                        ? $"This register's name: {stationProblem}"
                        : string.IsNullOrWhiteSpace(AdminName)
                            ? "Type the first admin's name: they approve with their own PIN."
                            : null);
        // A non-null Problem keeps the dialog open and shows that text.
        return Problem is null;
    }

    /// <summary>Re-loads the picked state's locations into <see cref="Places"/>, picking the first.</summary>
    partial void OnStateChanged(Choice<string>? value)
    {
        // Clearing first keeps a place from an earlier state from being offered under the new one.
        Places.Clear();
        // An unknown or cleared state finds no profile and leaves Places empty.
        foreach (TaxLocation location in _catalog.Find(value?.Value)?.Locations ?? [])
        {
            Places.Add(new Choice<string>(location.Id, location.Name));
        }
        // Null when the state has no locations or none is picked, which OnAccepting then refuses.
        Place = Places.FirstOrDefault();
    }
}
