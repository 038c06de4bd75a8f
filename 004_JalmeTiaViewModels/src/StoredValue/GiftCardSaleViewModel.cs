using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.StoredValue;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.StoredValue;

/// <summary>A the result of reading a card before it is loaded: what it holds, and how far back
/// the store had seen it - the record has moved on by the time Enter is pressed, and the load is taken
/// only if the card still reads the same. A problem, set in place of a balance, is a card that
/// may not be loaded at all.</summary>
public sealed record ReloadReading(decimal Balance, int Seen, string? Problem = null);

/// <summary>Sells a gift card along with everything else. A gift card is cash the customer pays
/// up-front and spends later: the cash and card take for it as for anything else, and only taking the
/// sale commits the card. Tax does not apply across it - a gift card is not goods revenue.
///
/// Two kinds of card, from Settings (Gift cards): the register makes a digital card's code, and its
/// whole code prints on a slip of its own with the sale's receipt, so the card is given out right away
/// - no pack of cards behind the till. Or the cashier takes a physical card, and types in the code on
/// that card.</summary>
public sealed partial class GiftCardSaleViewModel : DialogViewModel
{
    /// <summary>A card prints the code within the asking, so one not sold with no printer is a code
    /// that nobody can have.</summary>
    public const string NoPrinterForDigital =
        "No receipt printer is set up on this register, so a digital card's slip could not print and its code would be lost. "
      + "Sell a physical card (F3), or set up the receipt printer (Settings > Devices).";

    private readonly GiftCardSettings _settings;
    private readonly Func<StoredValueRef, string?> _activationProblem;
    private readonly Func<StoredValueRef, ReloadReading>? _reload;
    /// <summary>The reading acted on and offered once: a press on it puts the load on the sale.</summary>
    private (string Account, decimal Amount, int Seen)? _offered;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDigital))] private bool _preprinted;
    [ObservableProperty] public partial bool Reloading { get; private set; }
    /// <summary>What the second press on Enter confirms - a load onto a card the store has sold, shown as a
    /// dialog rather than a status note in the corner of the screen. Null until the card has read.</summary>
    [ObservableProperty] public partial string? Offer { get; private set; }
    [ObservableProperty] private string _preprintedCode = string.Empty;
    [ObservableProperty] private string _amountText = string.Empty;
    /// <summary>What stops the sale, shown where the asking stands; null where there is none.</summary>
    [ObservableProperty] public partial string? Problem { get; private set; }

    /// <param name="digitalPrints">Whether a receipt printer is set up to print a digital card's code.
    /// Sell a physical card instead while none is set up.</param>
    /// <param name="reload">Reads the card being loaded, before the load is offered: what it holds, how
    /// far the store had seen it, or why it may not be loaded. It is read again when the load is
    /// put on the sale, and the load is taken only if it still reads the same.</param>
    public GiftCardSaleViewModel(GiftCardSettings settings, GiftCardSale? lastOnSale = null,
        Func<StoredValueRef, string?>? activationProblem = null, bool digitalPrints = true,
        Func<StoredValueRef, ReloadReading>? reload = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        LastOnSale = lastOnSale;
        _settings = settings;
        _activationProblem = activationProblem ?? (_ => null);
        _reload = reload;
        DigitalPrints = digitalPrints;
        NewCode = GiftCardCode.Generate();
        // With no printer for a digital card's code, it starts on a physical card where the settings
        // allow one.
        Preprinted = !digitalPrints && settings.PreprintedCodes;
    }

    public override string Title => "Gift card sale (Alt-F7)";

    /// <summary>A digital card's code, made up front when this opens.</summary>
    public string NewCode { get; }
    /// <summary>What the cashier sees of a digital card: its last four only, for its whole code prints on
    /// a slip of its own.</summary>
    public string NewCodeText
    {
        get
        {
            if (!DigitalPrints)
                return NoPrinterForDigital;
            var normalised = GiftCardCode.Normalise(NewCode);
            // Takes the last four characters of the normalised code, so a code shorter than four
            // would throw here.
            return "A digital card, ****" + normalised.Substring(normalised.Length - 4)
                + ": its whole code prints on a slip of its own, with the receipt.";
        }
    }
    /// <summary>Whether a receipt printer can print this register's digital cards' codes.</summary>
    public bool DigitalPrints { get; }
    public bool IsDigital => !Preprinted;
    public bool PreprintedAllowed => _settings.PreprintedCodes;
    public string RangeText => $"From {Money.Format(_settings.Minimum)} to {Money.Format(_settings.Maximum)}.";

    /// <summary>The prepared sale, once accepted: the card and the amount, marked as a load when a card
    /// already sold is being loaded.</summary>
    public GiftCardSale? Sale { get; private set; }
    public GiftCardSale? LastOnSale { get; }
    public bool RemoveLast { get; private set; }
    /// <summary>A digital card's code, to print on its own slip with the receipt; null for
    /// physical cards and reloads, which carry their code on the card.</summary>
    public string? Code { get; private set; }

    partial void OnOfferChanged(string? value)
    {
        // Clearing the offer also forgets the reading behind it, so any change that clears Offer
        // makes the next Enter read the card again.
        if (value is null)
            _offered = null;
    }

    /// <summary>
    /// A changed code or amount clears the offer, so the next Enter reads the card afresh rather
    /// than taking a load offered for other values.
    /// </summary>
    partial void OnPreprintedCodeChanged(string value) => Offer = null;

    partial void OnAmountTextChanged(string value) => Offer = null;

    protected override IReadOnlyList<RailAction> BuildActions()
    {
        var a = new List<RailAction>
        {
            new("F2", "Digital card", new RelayCommand(() => { Preprinted = false; Reloading = false; Offer = null; }))
                { Help = "The register makes the card's code; it prints whole on a slip of its own with the receipt, to give as the card." }
        };
        a.AddRange(PreprintedAllowed
            ? new[] { new RailAction("F3", "Physical card", new RelayCommand(() => { Preprinted = true; Reloading = false; Offer = null; }))
                { Help = "A pre-printed card: scan or type the code on it, and it is activated with the amount. A card already active, or used before, is not sold again: the dialog offers to load the amount onto it instead." } }
            : Array.Empty<RailAction>());
        a.AddRange(_reload != null
            ? new[] { new RailAction("F4", "Load onto a card", new RelayCommand(() => { Preprinted = true; Reloading = true; Offer = null; }))
                { Help = "More money onto a card already sold - digital, physical or brought in: scan or type its code and the amount, and Enter shows what it holds; Enter again puts the load on the sale. Not taxed, nobody's sale; it is paid for another way than that card." } }
            : Array.Empty<RailAction>());
        a.Add(new RailAction("Enter", "Add to sale", new RelayCommand(Accept), RailTone.Primary)
            { Help = "Puts the gift card on the sale. It is paid for with the rest of the sale." });
        a.AddRange(LastOnSale is { } last
            ? new[] { new RailAction("F8", "Take off last card", new RelayCommand(() => { RemoveLast = true; Close(true); }), RailTone.Danger)
                { Help = $"Takes {last.Card.Label} ({Money.Format(last.Amount)}) off this sale - a mistake before it is paid." } }
            : Array.Empty<RailAction>());
        a.Add(new RailAction("Esc", "Cancel", new RelayCommand(Cancel)) { Help = "Closes without adding a card." });
        return a;
    }

    /// <summary>Enter puts a new card on the sale at once. A load takes two presses: the first reads the
    /// card and offers the load; the second, on the same card and amount while the card still
    /// reads the same, puts it on the sale.</summary>
    protected override bool OnAccepting()
    {
        // This check comes first: a digital card with no printer is refused before the amount is
        // checked, because its code could never reach the customer.
        if (IsDigital && !DigitalPrints)
        {
            Problem = NoPrinterForDigital;
            return false;
        }

        // Blank text is refused even when it parses, so an empty box never counts as an amount.
        if (!NumberText.TryDecimal(AmountText, out var amount, 0) || string.IsNullOrWhiteSpace(AmountText))
        {
            Problem = "Type the amount to load onto the card.";
            return false;
        }
        if (_settings.AmountProblem(amount) is { } problem)
        {
            Problem = problem;
            return false;
        }

        // A digital card's code is the one made up front; a physical card's is the one typed in.
        var code = Preprinted ? PreprintedCode : NewCode;
        // A load only needs a gift card number; a new physical card must also pass the
        // acceptable-code check, and a digital card's own code is not checked at all.
        if (Reloading ? !GiftCardCode.IsCardNumber(code)
            : Preprinted && !GiftCardCode.IsAcceptable(code, _settings.PreprintedCodes))
        {
            Problem = Reloading
                ? "That is not a gift card code - scan it again or type all of it."
                : "That code is too short: scan or type the whole code on the card (8 to 32 letters and digits).";
            return false;
        }
        var custom = GiftCardCode.Ref(code);
        var activation = Reloading ? null : _activationProblem(custom);
        // A new card goes on the sale at once when nothing blocks activation, or when no reload
        // reader is given; with a reader and an activation problem it falls through to the
        // reading, so the amount can be loaded onto a card already sold.
        if (!Reloading && (activation is null || _reload is null))
        {
            // Only reached with no reload reader, so a card that cannot be activated is refused
            // outright.
            if (activation is not null) { Problem = activation; return false; }
            Code = IsDigital ? code : null;
            Sale = new GiftCardSale(custom, amount);
            Problem = null;
            return true;
        }

        // When this is reached _reload is known to be non-null, because of the branch above.
        var reading = _reload!(custom);
        // A refused card also drops any offer, so a load cannot be taken on a reading that stopped
        // being valid.
        if (reading.Problem is { } refusal) { Problem = refusal; Offer = null; return false; }

        // The first Enter, a different card or amount, or a Seen count that has moved since the
        // offer all show a new offer instead of loading.
        if (_offered is not { } offered || offered.Account != custom.AccountId
            || offered.Amount != amount || offered.Seen != reading.Seen)
        {
            // Offer is cleared first so that OnOfferChanged drops the old reading before the new
            // one is stored; setting Offer straight to the new text would keep that order from
            // holding.
            Offer = null;
            _offered = (custom.AccountId, amount, reading.Seen);
            Offer = $"{custom.Label} holds {Money.Format(reading.Balance)}. Load {Money.Format(amount)} more onto it? "
                + "Enter loads it; Esc cancels.";
            Problem = null;
            return false;
        }
        // The load carries how far the store had seen the card, so one put on from another
        // register since is refused.
        Code = null;
        Sale = new GiftCardSale(custom, amount) { Reload = true, Seen = offered.Seen };
        Problem = null;
        return true;
    }
}
