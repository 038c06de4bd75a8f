using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Payments;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Sale;

/// <summary>
/// The decision whether a card payment still went through after a terminal that sounded broken
/// was handled: the approval arrived but the answer was lost, or the device had given up while
/// the charge went on. The operator checks the terminal and answers on this screen.
/// </summary>
public sealed class VoidCheckViewModel : DialogViewModel
{
    public VoidCheckViewModel(CardPayment card)
    {
        // Checked before the Message text is ever built, since it reads Card's masked number,
        // amount and reference.
        ArgumentNullException.ThrowIfNull(card);
        Card = card;
    }

    public CardPayment Card { get; }

    /// <summary>
    /// <c>true</c> when the operator confirmed the charge went through: the payment stays on the
    /// card and the sale can complete. <c>false</c> when it was not charged. Null when the
    /// operator decides later, so nothing changes.
    /// </summary>
    public bool? StillCharged { get; private set; }

    /// <summary>
    /// The title asks about a void while Y means charged, so the Message and key help carry the
    /// meaning.
    /// </summary>
    public override string Title => "Was the card voided?";

    public string Message =>
        $"Does the card terminal's last transaction show {Card.Masked} {Money.Format(Card.Amount)} " +
        $"(reference {Card.ProcessorReference}) charged? Y: it stays on the sale and the sale can complete. N: it is taken off as " +
        "voided - the terminal shows it voided, or nothing - and cash or another tender can be taken.";

    /// <summary>
    /// The keys said out loud when the dialog opens.
    /// </summary>
    public static string KeysLine => "Y still charged, N not charged, Esc to decide later.";

    /// <summary>
    /// Each answer closes the dialog; Esc leaves StillCharged null, so a caller can tell "decide
    /// later" from a firm no.
    /// </summary>
    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new("Y", "Still charged", new RelayCommand(() => Answer(true)), RailTone.Primary)
        {
            Help = "The terminal shows the card charged: it stays on the sale and the sale can complete (the admin PIN; logged).",
        },
        new("N", "Not charged", new RelayCommand(() => Answer(false)), RailTone.Caution)
        {
            Help = "The terminal shows the card voided, or nothing: it is taken off the sale and cash or another tender can be taken (the admin PIN; logged).",
        },
        new("Esc", "Decide later", new RelayCommand(Cancel), RailTone.Normal)
        {
            Help = "Nothing changes: the sale stays held until the void is known.",
        },
    ];

    /// <summary>
    /// The answer is stored before Close so that whoever reacts to the close already reads it.
    /// </summary>
    private void Answer(bool stillCharged)
    {
        StillCharged = stillCharged;
        Close(true);
    }
}
