using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Payments;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Sale;

/// <summary>
/// One way a sale can be paid, as the tender picker offers it: its key, its name, and what it means.
/// The key is the option's Number, or Esc for the option that backs out.
/// </summary>
public sealed record TenderOption(int Number, TenderChoice? Choice, string Label, string Description)
{
    /// <summary>Key, name and meaning, as spoken for the option.</summary>
    public string AccessibleName => $"{Key}, {Label}. {Description}";

    /// <summary>
    /// Only the back-out option has no choice, so only it shows Esc; its Number of 0 is never
    /// shown.
    /// </summary>
    public string Key => Choice is { } ? Number.ToString(CultureInfo.InvariantCulture) : "Esc";

    public string Means => Description;

    public bool SetApart => false;
}
/// <summary>
/// Picking a way to pay: one line per way, cash, card, check, split/mixed and, where offered, gift card,
/// store credit and layaway, each with key, name and what it means; Esc backs out. Without a card
/// terminal the card line says so.
/// </summary>
public sealed partial class TenderChoiceViewModel : DialogViewModel
{
    private readonly CashDiscountPlan? _cash;
    /// <summary>The tender picker. With a cash discount that applies, each option's meaning names the
    /// price paying that way comes to.</summary>
    public TenderChoiceViewModel(decimal total, bool giftCards = false, bool storeCredit = false, bool layaways = false, bool cardTerminal = true,
        bool separateCardMachine = false, CashDiscountPlan? cashDiscount = null)
    {
        Total = total;
        // The plan only when it prices something.
        var applies = cashDiscount is { Applies: true } ? cashDiscount : null;
        _cash = applies;
        var options = new List<TenderOption>
        {
            new(1, TenderChoice.Cash, "Cash", "The total goes in Cash; type what the customer hands over and the change is worked out."),
            !cardTerminal
                ? new TenderOption(2, TenderChoice.Card, "Card (no card terminal set up)", "No card terminal is set up on this register (F12 Settings > Devices), so a card cannot be taken here.")
            : separateCardMachine
                ? new TenderOption(2, TenderChoice.Card, "Card", "The total shows large: type it into the card machine, then press Enter when it approves.")
                : new TenderOption(2, TenderChoice.Card, "Card", "The total goes to the card terminal: Alt-C (or Enter) sends it."),
            new(3, TenderChoice.Check, "Check", "The total goes in Check; type the check number, then Alt-S."),
            new(4, TenderChoice.Split, "Split / mixed", "Some cash, some check, some card: the whole payment panel, as before."),
        };
        // Gift card: what the card holds counts as paid and the rest is taken another way.
        if (giftCards)
        {
            // Gift card, store credit and layaway are numbered in order after the four fixed
            // options, so with only layaway offered it is 5.
            options.Add(new(options.Count + 1, TenderChoice.GiftCard, "Gift card", "Scan or type the gift card's code; what it holds pays, the rest by another tender."));
        }
        // Store credit: the customer's balance pays, up to what is owed, the rest another tender.
        if (storeCredit)
        {
            options.Add(new(options.Count + 1, TenderChoice.StoreCredit, "Store credit", "The customer's store credit pays, up to what it holds; the rest by another tender."));
        }
        // Layaway: the goods are set aside under the customer with a deposit.
        if (layaways)
        {
            options.Add(new(options.Count + 1, TenderChoice.Layaway, "Layaway", "Sets the goods aside for the customer with a deposit, to pay off by the pick-up-by day."));
        }
        // The back-out option always comes last, after any optional ways.
        options.Add(new(0, null, "Back to the sale", "Goes back to the sale without paying."));
        // With no plan the options stay as built; otherwise each gets its price put in front of
        // its description.
        Options = _cash is null ? options : options.Select(Priced).ToList();
        // Cash starts highlighted, so Enter at once takes cash.
        Selected = Options[0];
    }
    /// <summary>What paying each way comes to, named before the way's description: the cash price where
    /// the way is eligible for the discount, else the card price.</summary>
    private TenderOption Priced(TenderOption option)
    {
        // Split, layaway and back-out map to no kind and keep their description unpriced.
        var kind = option.Choice switch
        {
            TenderChoice.Cash => TenderKind.Cash,
            TenderChoice.Check => TenderKind.Check,
            TenderChoice.GiftCard => TenderKind.GiftCard,
            TenderChoice.StoreCredit => TenderKind.StoreCredit,
            TenderChoice.Card => TenderKind.Card,
            _ => (TenderKind?)null,
        };
        if (_cash is not { } plan || kind is not { } k)
        {
            return option;
        }
        // Prices are the plan's with nothing paid yet (0m), so they name the whole sale.
        var prefix = plan.Terms.Eligible(k)
            ? $"Cash price {Money.Format(plan.TotalFor(0m))} ({plan.Terms.Label} {Money.Format(plan.DiscountFor(0m))} off before tax). "
            : $"Card price {Money.Format(plan.CardTotal)}. ";
        return option with { Description = prefix + option.Description };
    }
    public override string Title => "How is the customer paying?";
    public decimal Total { get; }
    public string TotalText => _cash is { } plan
        ? $"Card price {Money.Format(plan.CardTotal)}, cash price {Money.Format(plan.TotalFor(0m))}"
        : $"Total {Money.Format(Total)}";
    public IReadOnlyList<TenderOption> Options { get; }
    [ObservableProperty]
    private TenderOption _selected;
    /// <summary>What was chosen; null on Esc.</summary>
    public TenderChoice? Chosen { get; private set; }
    /// <summary>The picker's keys: each option's number, on the top row and the number pad, picks it;
    /// Up/Down and Tab/Shift-Tab move the highlight, Enter takes it, Esc backs out.</summary>
    protected override IReadOnlyList<RailAction> BuildActions()
    {
        var actions = new List<RailAction>();
        // The back-out option gets no number keys; Esc covers it.
        foreach (var option in Options.Where(o => o.Choice is { }))
        {
            // Each command holds its own option rather than sharing one loop variable.
            var choice = option;
            var pick = new RelayCommand(() => Choose(choice));
            actions.Add(new RailAction($"D{option.Number}", option.Label, pick, KeyLabel: $"{option.Number}") { Help = option.Description });
            actions.Add(new RailAction($"NumPad{option.Number}", option.Label, pick, KeyLabel: $"{option.Number}") { Help = option.Description });
        }
        actions.Add(new RailAction("Up", "Previous", new RelayCommand(() => Move(-1))) { Help = "Highlights the way to pay above." });
        actions.Add(new RailAction("Down", "Next", new RelayCommand(() => Move(+1))) { Help = "Highlights the way to pay below." });
        actions.Add(new RailAction("Tab", "Next", new RelayCommand(() => Move(+1, wrap: true))) { Help = "Highlights the next way to pay; after the last, the first." });
        actions.Add(new RailAction("Shift+Tab", "Previous", new RelayCommand(() => Move(-1, wrap: true)), KeyLabel: "Shift-Tab") { Help = "Highlights the previous way to pay; before the first, the last." });
        actions.Add(new RailAction("Enter", "Choose", new RelayCommand(() => Choose(Selected)), RailTone.Primary) { Help = "Takes the highlighted way to pay." });
        actions.Add(new RailAction("Esc", "Back to the sale", new RelayCommand(Cancel)) { Help = "Goes back to the sale without paying." });
        return actions;
    }
    /// <summary>Highlights another way to pay: Up and Down stop at the ends; Tab and Shift-Tab go
    /// round them.</summary>
    private void Move(int by, bool wrap = false)
    {
        // A highlight not in the list gives -1, so Down lands on the first option and Up clamps to
        // it.
        var index = Options.ToList().IndexOf(Selected) + by;
        // The double modulo keeps a negative index in range: with 6 options, -1 becomes 5.
        Selected = Options[wrap ? ((index % Options.Count) + Options.Count) % Options.Count : Math.Clamp(index, 0, Options.Count - 1)];
    }
    /// <summary>Takes the option given; without one, nothing.</summary>
    public IRelayCommand<TenderOption> TakeCommand => _take ??= new RelayCommand<TenderOption>(o => { if (o is not null) Choose(o); });
    private IRelayCommand<TenderOption>? _take;
    /// <summary>Picks a way to pay and closes; the option that backs out cancels.</summary>
    public void Choose(TenderOption option)
    {
        // A null option throws; the take command checks for null before it calls here.
        ArgumentNullException.ThrowIfNull(option);
        Selected = option;
        // The back-out option has no choice, so it cancels and leaves Chosen null.
        if (option.Choice is not { } choice)
        {
            Cancel();
            return;
        }
        Chosen = choice;
        Close(true);
    }
}
