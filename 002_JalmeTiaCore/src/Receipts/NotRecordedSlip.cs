using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Store;

namespace JalmeTia.Core.Receipts;

/// <summary>
/// The slip printed by a register that could not record a sale. The sale has no invoice, but the
/// payment has already been taken. This slip is the only record of it, and it tells the clerk to
/// ring the sale up on another register.
/// </summary>
public static class NotRecordedSlip
{
    public const string Heading = "*** NOT RECORDED ***";

    /// <summary>Tells the clerk to ring the sale up on another register.</summary>
    public const string RingElsewhere = "Ring on another register";

    /// <summary>
    /// The sentence that explains how to record an already-charged card on another register
    /// without charging it again.
    /// </summary>
    public const string CardAlreadyTaken =
        "Where that register takes cards on the separate card machine, Alt-C then Enter records the card " +
        "without running it again.";

    /// <summary>
    /// The slip's reference: the time to the second, in a yyyyMMdd-HHmmss form that sorts the
    /// day's slips.
    /// </summary>
    public static string Reference(DateTimeOffset at) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"not recorded {at:yyyyMMdd-HHmmss}");

    /// <summary>What was taken on <paramref name="settlement"/>, one line per tender, worded for the slip.</summary>
    public static IReadOnlyList<string> Taken(Settlement settlement) => Taken(settlement, false);

    /// <summary>The same lines worded for the log: stored value is named by its log label.</summary>
    public static IReadOnlyList<string> TakenForLog(Settlement settlement) => Taken(settlement, true);

    /// <summary>
    /// What each tender of <paramref name="settlement"/> amounts to. <paramref name="forLog"/> picks
    /// the log label instead of the printed label for stored value.
    /// </summary>
    private static List<string> Taken(Settlement settlement, bool forLog)
    {
        ArgumentNullException.ThrowIfNull(settlement);
        var taken = new List<string>();

        // Cards that were run: the masked number, the charge and the processor's reference.
        taken.AddRange(settlement.Cards.Select(c => $"{c.Masked} {c.ChargedSaid("the sale")} (ref {c.ProcessorReference}) - charged"));

        // Cards taken on the separate card machine.
        taken.AddRange(settlement.SeparateMachineCards.Select(a => Tender.OnSeparateMachine(a).Label + " " + Money.Format(a) + " - charged"));

        // A zero, negative or missing cash amount prints no line.
        if (settlement.Cash is > 0)
        {
            taken.Add("Cash handed over " + Money.Format(settlement.Cash) + " - not in the drawer");
        }

        if (settlement.Check is > 0)
        {
            // An empty or missing check number prints just "Check".
            var number = settlement.CheckNumber;
            taken.Add((number is { Length: > 0 } ? "Check #" + number : "Check") + " " + Money.Format(settlement.Check) + " - not in the drawer");
        }

        // Stored value was not charged, because nothing was recorded.
        taken.AddRange(settlement.StoredValue.Where(t => t.Amount != 0).Select(t => (forLog ? t.LogLabel : t.Label) + " " + Money.Format(t.Amount) + " - not charged"));

        // Lines keep a fixed order: run cards, separate-machine cards, cash, check, then stored
        // value. The printed slip lists them in that order.
        return taken;
    }

    /// <summary>
    /// What one line for <paramref name="tender"/> says: a run card by its masked number and
    /// reference, a card on the separate machine by its label, and cash and check as not in the
    /// drawer. Anything else is shown as not charged.
    /// </summary>
    public static string Taken(Tender tender, string forWhat = "the payment")
    {
        ArgumentNullException.ThrowIfNull(tender);
        // The arms are tested in order. A run card needs its Card details to match the first arm.
        // Any kind not matched above (stored value, for one) ends in the last arm, worded by its
        // log label as not charged.
        return tender switch
        {
            { Kind: TenderKind.Card, SeparateMachine: false } t when t.Card is { } c =>
                $"{c.Masked} {c.ChargedSaid(forWhat)} (ref {c.ProcessorReference}) - charged",
            { Kind: TenderKind.Card, SeparateMachine: true } t => t.Label + " " + Money.Format(t.Amount) + " - charged",
            { Kind: TenderKind.Cash } t => "Cash handed over " + Money.Format(t.Amount) + " - not in the drawer",
            { Kind: TenderKind.Check } t => t.Label + " " + Money.Format(t.Amount) + " - not in the drawer",
            var t => t.LogLabel + " " + Money.Format(t.Amount) + " - not charged",
        };
    }

    /// <summary>
    /// What one line of a refund's slip says for <paramref name="tender"/>. The amount is always
    /// shown without its sign. A run card shows what was charged for the goods when there was a
    /// fee; a card on the separate machine is refunded there; anything else was not given back.
    /// </summary>
    public static string Refunded(Tender tender) =>
        tender switch
        {
            null => throw new ArgumentNullException(nameof(tender)),

            { Kind: TenderKind.Card, SeparateMachine: false, Card: { } c } t => $"{c.Masked} {(c.Fee is > 0 ? c.ChargedSaid("the goods") : Money.Format(Math.Abs(t.Amount)))} (ref {c.ProcessorReference}) - refunded to the card",

            { Kind: TenderKind.Card, SeparateMachine: true } t => t.Label + " " + Money.Format(Math.Abs(t.Amount)) + " - refunded on the card machine",

            _ => tender.Label + " " + Money.Format(Math.Abs(tender.Amount)) + " - not given back",
        };

    /// <summary>Whether any card was charged on <paramref name="settlement"/>, either run here or taken on the separate machine.</summary>
    public static bool CardCharged(Settlement settlement)
    {
        ArgumentNullException.ThrowIfNull(settlement);
        // This decides whether the instructions warn against charging a card again, so it has to
        // count both run cards and cards taken on the separate machine.
        return settlement.Cards.Count > 0 || settlement.SeparateMachineCards.Count > 0;
    }

    /// <summary>
    /// This slip is built without an invoice number. Its reference is the time it was printed.
    /// </summary>
    public static Receipt Build(Invoice invoice, Settlement settlement, StoreSettings store, string stationName, DateTimeOffset at, int width = 42)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(settlement);
        ArgumentNullException.ThrowIfNull(store);

        var lines = new List<ReceiptLine>
        {
            new(store.StoreName, ReceiptLineStyle.Heading),
            new(Heading, ReceiptLineStyle.Heading),
            new(RingElsewhere, ReceiptLineStyle.Heading),
            new(Fit(at.ToString("ddd dd MMM yyyy HH:mm", CultureInfo.InvariantCulture), width), ReceiptLineStyle.Normal),
            new(Fit(stationName, width), ReceiptLineStyle.Normal),
            new(string.Empty, ReceiptLineStyle.Rule),
        };

        foreach (var line in invoice.Lines)
        {
            // Each invoice line takes two slip lines: the code and description cut to the width,
            // then the quantity and unit price with the line amount at the right margin.
            lines.Add(new ReceiptLine(Fit(line.DealerCode + " " + line.Description, width), ReceiptLineStyle.Normal));
            lines.Add(new ReceiptLine(Pair(string.Create(CultureInfo.InvariantCulture, $"  {line.Quantity} @ {Money.Format(line.UnitPrice)}"), Money.Format(line.Amount), width), ReceiptLineStyle.Normal));
        }

        // Gift cards sold or loaded on the sale, each on its own line.
        var giftCards = invoice.GiftCards;
        foreach (var card in giftCards)
        {
            lines.Add(new ReceiptLine(Pair(card.Reload ? "Gift card load" : "Gift card", Money.Format(card.Amount), width), ReceiptLineStyle.Normal));
        }

        lines.Add(new ReceiptLine(string.Empty, ReceiptLineStyle.Rule));
        lines.Add(new ReceiptLine(Pair("Total", Money.Format(invoice.Totals.Total), width), ReceiptLineStyle.Heading));
        lines.Add(new ReceiptLine(string.Empty, ReceiptLineStyle.Rule));

        lines.Add(new ReceiptLine("Payment taken:", ReceiptLineStyle.Normal));
        // Each tender line is wrapped rather than cut, so long references and masked numbers are
        // printed in full.
        foreach (var taken in Taken(settlement, forLog: false))
        {
            lines.AddRange(Wrap(taken, width).Select(t => new ReceiptLine(t, ReceiptLineStyle.Normal)));
        }

        // Whatever the payment did not cover is still owed.
        if (settlement.Remaining > 0)
        {
            lines.Add(new ReceiptLine(Pair("Still owed", Money.Format(settlement.Remaining), width), ReceiptLineStyle.Heading));
        }

        lines.Add(new ReceiptLine(string.Empty, ReceiptLineStyle.Rule));
        // The instruction grows with the state of the sale. The amount still owed is added only
        // when something remains, and the card warning is added only when a card was charged.
        // Otherwise the sentence ends with a full stop.
        var whatToDo =
            "This register was taken out of use before the sale could be recorded. Ring it up on another register " +
            "and record the payment there as already taken" +
            (settlement.Remaining > 0 ? ", then take the " + Money.Format(settlement.Remaining) + " still owed" : string.Empty) +
            (CardCharged(settlement)
                ? " - do not charge the card again. " + CardAlreadyTaken
                : ".");
        lines.AddRange(Wrap(whatToDo, width).Select(t => new ReceiptLine(t, ReceiptLineStyle.Normal)));

        // The number is default, so Name falls back to the time-based reference. Because Reference
        // is set, the slip does not count as a test page.
        return new Receipt(default, lines, width) { Reference = Reference(at) };
    }

    /// <summary>
    /// This is a general form of the same slip, with caller-supplied sections. Only the subject
    /// must be non-blank, and details and moved may be empty lists, which leaves their sections
    /// with no lines.
    /// </summary>
    public static Receipt Build(string subject, IReadOnlyList<string> details, string movedHeading, IReadOnlyList<string> moved, string whatToDo, StoreSettings store, string stationName, DateTimeOffset at, int width = 42)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);
        ArgumentNullException.ThrowIfNull(details);
        ArgumentNullException.ThrowIfNull(moved);
        ArgumentNullException.ThrowIfNull(store);

        var lines = new List<ReceiptLine>
        {
            new(store.StoreName, ReceiptLineStyle.Heading),
            new(Heading, ReceiptLineStyle.Heading),
            new(Fit(subject, width), ReceiptLineStyle.Heading),
            new(Fit(at.ToString("ddd dd MMM yyyy HH:mm", CultureInfo.InvariantCulture), width), ReceiptLineStyle.Normal),
            new(Fit(stationName, width), ReceiptLineStyle.Normal),
            new(string.Empty, ReceiptLineStyle.Rule),
        };

        foreach (var line in details)
        {
            lines.AddRange(Wrap(line, width).Select(t => new ReceiptLine(t, ReceiptLineStyle.Normal)));
        }

        lines.Add(new ReceiptLine(string.Empty, ReceiptLineStyle.Rule));
        // The moved heading is neither cut nor wrapped, so the caller must keep it within the
        // width.
        lines.Add(new ReceiptLine(movedHeading, ReceiptLineStyle.Normal));
        foreach (var line in moved)
        {
            lines.AddRange(Wrap(line, width).Select(t => new ReceiptLine(t, ReceiptLineStyle.Normal)));
        }

        lines.Add(new ReceiptLine(string.Empty, ReceiptLineStyle.Rule));
        lines.AddRange(Wrap(whatToDo, width).Select(t => new ReceiptLine(t, ReceiptLineStyle.Normal)));

        return new Receipt(default, lines, width) { Reference = Reference(at) };
    }

    // Word wrapping to the slip's width. A word longer than the width is cut.
    private static IEnumerable<string> Wrap(string text, int width)
    {
        var current = string.Empty;
        // Runs of spaces collapse, since empty entries are dropped. Empty or all-space text yields
        // no lines at all.
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (current.Length == 0)
            {
                current = Fit(word, width);
                continue;
            }

            // Example at width 10: "ring it up elsewhere" becomes "ring it up" and "elsewhere".
            if (current.Length + 1 + word.Length <= width)
            {
                current += " " + word;
            }
            else
            {
                yield return current;
                current = Fit(word, width);
            }
        }

        // Only a non-empty last line is emitted, so the wrap never ends with a blank line.
        if (current.Length > 0)
        {
            yield return current;
        }
    }

    /// <summary>Left and right joined across the full width, so the amount sits at the right margin.</summary>
    private static string Pair(string left, string right, int width)
    {
        // This is the same layout as the gift card slip: the left text is padded to the room, then
        // a space, then the right text.
        var room = width - right.Length - 1;
        return Fit(left, Math.Max(1, room)).PadRight(Math.Max(1, room)) + " " + right;
    }

    private static string Fit(string text, int width) => text.Length > width ? text[..width] : text;
}
