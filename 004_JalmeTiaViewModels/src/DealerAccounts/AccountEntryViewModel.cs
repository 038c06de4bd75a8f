using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.DealerAccounts;

/// <summary>
/// One hand-keyed account entry: what it is for, how much, why, and - for a deposit - how it is
/// settled. A deposit is held, returned to the vendor by check, or applied to what the vendor owes,
/// so its <see cref="DepositKind"/> is decided here.
/// </summary>
public sealed partial class AccountEntryViewModel : DialogViewModel
{
    public AccountEntryViewModel(AccountEntryKind kind, string dealerText, decimal depositHeld = 0m, decimal owed = 0m)
    {
        Kind = kind;
        DealerText = dealerText;
        DepositHeld = depositHeld;
        // owed never goes negative
        Owed = Math.Max(0m, owed);
        // A dealer with money already held starts on Return; with nothing held, only Hold makes
        // sense, because Return and Apply are disabled.
        DepositKind = depositHeld > 0m ? AccountLineKind.DepositReturned : AccountLineKind.DepositHeld;
    }

    public AccountEntryKind Kind { get; }

    public string DealerText { get; }

    /// <summary>What the dealer has on deposit right now - what a return or an apply draws on.</summary>
    public decimal DepositHeld { get; }

    /// <summary>What the dealer owes the mall right now - the most a deposit can be applied to.</summary>
    public decimal Owed { get; }

    public override string Title => Kind switch
    {
        AccountEntryKind.Charge => "Charge - " + DealerText,
        AccountEntryKind.Credit => "Credit - " + DealerText,
        _ => "Security deposit - " + DealerText,
    };

    public bool IsDeposit => Kind == AccountEntryKind.Deposit;

    /// <summary>
    /// Changing the kind also refreshes the label and whether the check number field shows, since
    /// both are derived from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DepositText), nameof(ShowsCheckNumber))]
    private AccountLineKind depositKind;

    public string DepositText => DepositKind switch
    {
        AccountLineKind.DepositReturned => "Return the deposit to the vendor by check (" + Money.Format(DepositHeld) + " held)",
        AccountLineKind.DepositApplied => "Apply the deposit to what the vendor owes (" + Money.Format(DepositHeld)
                                        + " held, " + Money.Format(Owed) + " owed)",
        _ => "Hold a deposit (the vendor owes it, like a charge)",
    };

    /// <summary>
    /// A check number is asked for only when money goes back to the vendor by check.
    /// </summary>
    public bool ShowsCheckNumber => IsDeposit && DepositKind == AccountLineKind.DepositReturned;

    [ObservableProperty]
    private string amountText = string.Empty;

    [ObservableProperty]
    private string note = string.Empty;

    [ObservableProperty]
    private string checkNumber = string.Empty;

    [ObservableProperty]
    public partial string? Problem { get; private set; }

    public decimal Amount { get; private set; }

    protected override string AcceptLabel => "Post";

    protected override IReadOnlyList<RailAction> BuildActions()
    {
        // the settlement for a deposit, chosen on F2-F4
        RailAction[] depositActions = IsDeposit
            ?
            [
                new("F2", "Hold", new RelayCommand(() => DepositKind = AccountLineKind.DepositHeld))
                {
                    Help = "A deposit asked for on move-in: owed like a charge, and held.",
                },
                new("F3", "Return", new RelayCommand(() => DepositKind = AccountLineKind.DepositReturned,
                    canExecute: () => DepositHeld > 0m))
                {
                    Help = "Gives the held deposit back by check; the balance does not change.",
                },
                new("F4", "Apply", new RelayCommand(() => DepositKind = AccountLineKind.DepositApplied,
                    canExecute: () => DepositHeld > 0m))
                {
                    Help = "Uses the held deposit to pay what the vendor owes - never more than they owe; the rest is returned by check (F3).",
                },
            ]
            : [];
        return
        [
            .. depositActions,
            new("Enter", "Post", new RelayCommand(Accept), RailTone.Primary)
            {
                Help = "Posts it on the account, after the admin PIN. It is never edited afterwards; a mistake is reversed (F6 on the account).",
            },
            new("Esc", "Cancel", new RelayCommand(Cancel))
            {
                Help = "Closes without posting anything.",
            },
        ];
    }

    protected override bool OnAccepting()
    {
        // The amount must be typed, above zero and already whole cents: for example 12.50 passes,
        // but 12.505 is refused because rounding changes it.
        if (!NumberText.TryDecimal(AmountText, out decimal amount, 0m)
            || string.IsNullOrWhiteSpace(AmountText) || amount <= 0m || amount != Money.Round(amount))
        {
            Problem = "Type an amount above zero, in dollars and cents.";
            return false;
        }
        // a return and an apply draw on the held amount; a hold adds to it
        if (IsDeposit && DepositKind != AccountLineKind.DepositHeld && amount > DepositHeld)
        {
            Problem = "Only " + Money.Format(DepositHeld) + " is held.";
            return false;
        }
        // apply credits the dealer against what they owe - it can never be a refund; say so and point
        // at the return path instead
        if (IsDeposit && DepositKind == AccountLineKind.DepositApplied && amount > Owed)
        {
            Problem = Owed == 0m
                ? "The vendor owes nothing: return the deposit by check instead (F3)."
                : "The vendor owes only " + Money.Format(Owed) + ": apply that much, and return the rest by check (F3).";
            return false;
        }
        // The note is checked only after the amount rules pass, so the first problem reported is
        // always about the amount.
        if (string.IsNullOrWhiteSpace(Note))
        {
            Problem = "Say why - a note is required, and prints on the statement.";
            return false;
        }
        // the note and the check number print on the statement, so a card number typed into either is refused
        string? bankish = JalmeTia.Core.Payments.CardNumberFilter.RefusalFor([Note, CheckNumber]);
        if (bankish is not null)
        {
            Problem = bankish;
            return false;
        }

        // Amount is set only once every rule passes, so a refused entry leaves the previous value
        // in place.
        Amount = amount;
        Problem = null;
        return true;
    }
}
