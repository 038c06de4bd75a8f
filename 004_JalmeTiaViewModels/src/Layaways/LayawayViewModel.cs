/*
 * Shows one layaway as a report page with figures, and offers a payment, completion and
 * cancellation on the rail. The page keeps the layaway's id and rereads the layaway from the book
 * in Refresh. Refresh runs on construction and after every action, redraws the report, figures and
 * message line, and re-evaluates the rail. Each action first checks for a conflict hold, then
 * calls the layaway book. An overpaid refusal or a register-behind refusal is logged and shown as
 * the message rather than thrown. Completing prints a sale receipt, and a cancel that pays cash
 * back opens the drawer and prints a refund receipt.
 */
namespace JalmeTia.ViewModels.Layaways;

using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Email;
using JalmeTia.Core.Layaways;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.Devices;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Reports;

/// <summary>One layaway's foot: its page, and from here a payment (F2), completing it once paid (F5) or
/// cancelling it (F8, admin PIN).</summary>
public sealed class LayawayViewModel : PrintedReportViewModel
    {
        /// <summary>
        /// Every book call and every reread uses this id, so the shown Layaway is replaced by the
        /// book's current copy at each refresh.
        /// </summary>
        private Guid _id;

/// <summary>What the last action did; leads the message line.</summary>
        public string ActionMessage { get; private set; } = string.Empty;

        public LayawayViewModel(RegisterServices services, Layaway layaway)
            : base(services)
        {
            ArgumentNullException.ThrowIfNull(layaway);
            _id = layaway.Opened.Id;
            // Refresh replaces this copy at once with the book's record for the same id.
            Layaway = layaway;
            Refresh();
        }

/// <summary>The layaway as last read from the book.</summary>
        public Layaway Layaway { get; private set; }

        /// <inheritdoc />
        public override string Title => "Layaway " + Layaway.Opened.Code + " - " + Layaway.Opened.Customer.Name;

        protected override bool ShopWide => false;

        /// <summary>
        /// Mail for this page goes to the layaway's customer, identified by the customer id.
        /// </summary>
        protected override ReportMailing Mailing
            => ReportMailing.ForCustomer("layaway", "Layaway", Layaway.Opened.Customer.Id, null);

        /// <summary>
        /// No action runs while printing. A payment needs an open layaway with a balance above 0,
        /// completion defers to Layaway.CanComplete, and cancelling needs only an open status.
        /// </summary>
        protected override IEnumerable<RailAction> ChoiceActions() =>
        [
            new RailAction("F2", "Take payment",
                new AsyncRelayCommand(PayAsync, () => !IsPrinting && Layaway.Status == LayawayStatus.Open && Layaway.Due > 0m),
                RailTone.Normal, true, null)
            {
                Help = "Money on the layaway: cash, check or card, with a receipt.",
            },
            new RailAction("F5", "Complete",
                new AsyncRelayCommand(CompleteAsync, () => !IsPrinting && Layaway.CanComplete),
                RailTone.Normal, true, null)
            {
                Help = "Once it is paid in full: records the sale (the vendors are credited now) and prints its receipt. The customer takes the goods.",
            },
            new RailAction("F8", "Cancel layaway",
                new AsyncRelayCommand(CancelAsync, () => !IsPrinting && Layaway.Status == LayawayStatus.Open),
                RailTone.Danger, true, null)
            {
                Help = "Cancels it by the company's rule (money back, store credit, or a fee kept). Needs the admin PIN.",
            },
        ];

/// <summary>Reads the layaway again and shows its page and figures.</summary>
        public void Refresh()
        {
            // The book's current record replaces the held one, so figures reflect payments taken
            // in the money dialog or by other actions.
            Layaway = Services.LayawayBook.Find(_id);
            var layaway = Layaway;
            var today = BusinessDate.Today(Services.Clock);
            // An open layaway with Due at or below 0 shows "Paid in full". "Still to pay" clamps a
            // negative Due to 0, so a Due of -5 shows 0. The pick-up figure gets an OVERDUE note,
            // and its third argument is true only when the layaway is overdue.
            List<ReportFigure> figures = [
                new ReportFigure("Status", layaway.Status == LayawayStatus.Open ? (layaway.Due <= 0 ? "Paid in full" : "Open") : layaway.Status.ToString(), true, string.Empty, FigureTone.Plain),
                new ReportFigure("Total", Money.Format(layaway.Total), false, string.Empty, FigureTone.Plain),
                new ReportFigure("Paid", Money.Format(layaway.Paid), false, string.Empty, FigureTone.Plain),
                new ReportFigure("Still to pay", Money.Format(Math.Max(0m, layaway.Due)), true, string.Empty, FigureTone.Plain),
                new ReportFigure("Pick up by", layaway.Opened.PickupBy.ToString("ddd d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)
                    + (layaway.Overdue(today) ? " - OVERDUE by " + Days(layaway.DaysOverdue(today)) : string.Empty),
                    layaway.Overdue(today), string.Empty, FigureTone.Plain),
            ];
            // A FLAG figure is added only when the layaway carries a conflict text.
            if (layaway.Conflict is { } conflict)
                figures.Add(new ReportFigure("FLAG", conflict, true, string.Empty, FigureTone.Plain));
            // The message line puts the last action's message first, then the code and customer
            // name, for example "Cancelled. <code>: <name>.".
            Show(LayawayReport.Render(layaway, Services.Settings.Store.StoreName, Services.Clock.Now, Services.Settings.Station.StationName),
                figures,
                (ActionMessage.Length > 0 ? ActionMessage + " " : string.Empty) + layaway.Opened.Code + ": " + layaway.Opened.Customer.Name + ".",
                string.Empty,
                null);
            // The rail is re-evaluated after Layaway changes, so F2, F5 and F8 follow the new
            // status and balance.
            RefreshActions();
        }

/// <summary>True (and says why) when a hold on this layaway stands in the way.</summary>
        private bool HeldByConflict()
        {
            // The hold is looked up by the layaway id in "D" form (hyphenated). A non-null result
            // is the reason the layaway is held, and it is shown while the caller stops before
            // acting.
            var held = Services.HeldByConflict(HoldKind.Layaway, _id.ToString("D"));
            if (held == null)
                return false;
            ActionMessage = held;
            Refresh();
            return true;
        }

        /// <summary>
        /// Gives "1 day" for 1, and otherwise the number plus " days", so 0 gives "0 days" and 3
        /// gives "3 days". The layaway lists use it too.
        /// </summary>
        internal static string Days(int days)
            => days == 1 ? "1 day" : days.ToString(System.Globalization.CultureInfo.InvariantCulture) + " days";

        private async Task PayAsync()
        {
            if (HeldByConflict())
                return;
            // The money dialog does its own posting and printing, and its result is not used here.
            // The page clears the message and rereads afterwards, because the paid amount and the
            // balance may have changed.
            await Services.Dialogs.ShowAsync(new LayawayMoneyViewModel(Services, Layaway, null));
            ActionMessage = string.Empty;
            Refresh();
        }

        private async Task CompleteAsync()
        {
            if (HeldByConflict())
                return;
            CompletedSale sale;
            try
            {
                // Completion is posted with no authorization, under the current operator acting as
                // cashier. Only the overpaid and register-behind refusals are caught, and any
                // other exception propagates.
                sale = Services.LayawayBook.Complete(_id, Services.PostedBy(null), Services.Authorization.CurrentOperator.AsCashier());
            }
            catch (LayawayOverpaidException refused)
            {
                Refused(refused);
                return;
            }
            catch (RegisterBehindException behind)
            {
                Behind(behind, "completing it");
                return;
            }
            Services.Log.Write("Sale", $"layaway {Layaway.Opened.Code} completed as {sale.Number}", null);
            // The receipt is built from the sale the book returned, at the configured receipt
            // width.
            var receipt = ReceiptBuilder.Build(sale, Services.Settings.Store, Services.ReceiptWidth, null, false);
            var printed = await Services.Devices.ReceiptPrinter.PrintAsync(receipt, CancellationToken.None);
            // A failed print does not undo the sale; the message reports the sale number either
            // way, and on failure the printer's reason as well.
            ActionMessage = printed.Succeeded
                ? $"Completed as sale {sale.Number}; the receipt printed."
                : $"Completed as sale {sale.Number}, but the receipt did not print: {printed.Message}";
            Refresh();
        }

        private async Task CancelAsync()
        {
            if (HeldByConflict())
                return;
            // The store's layaway rules split what was paid into a fee, store credit and cash
            // back. Parts that are 0 are left out of the preview, so back 40 and fee 10 read as
            // "40 back in cash, 10 kept as the fee" in money format. If every part is 0, the
            // prompt says "nothing was paid".
            var (fee, toCredit, back) = Layaway.CancelPlan(Services.Settings.Store.Layaways);
            var what = string.Join(", ", new[]
            {
                back > 0 ? Money.Format(back) + " back in cash" : null,
                toCredit > 0 ? Money.Format(toCredit) + " to store credit" : null,
                fee > 0 ? Money.Format(fee) + " kept as the fee" : null,
            }.Where(x => x != null));
            var by = "Cancel layaway (F8)";
            // The reason is required, so a blank or whitespace-only answer is rejected. Closing
            // the prompt without confirming stops the cancel before any PIN is asked for.
            var why = new PromptViewModel(by,
                $"Cancel {Layaway.Opened.Code}: {(what.Length == 0 ? "nothing was paid" : what)}. Why? (printed on its page)",
                string.Empty,
                t => string.IsNullOrWhiteSpace(t) ? "Say why - it is required." : null,
                null, true, null, null);
            if (!await Services.Dialogs.ShowAsync(why))
                return;
            // The admin PIN is asked for after the reason. A refusal with no text shows "Not
            // allowed.".
            var authorization = await Services.Authorization.RequireAsync(Permission.LayawayCancel, "Cancel layaway " + Layaway.Opened.Code);
            if (!authorization.Granted)
            {
                ActionMessage = authorization.Refusal ?? "Not allowed.";
                Refresh();
                return;
            }
            LayawayCancelled cancelled;
            LayawayPayment? cash;
            try
            {
                (cancelled, cash) = Services.LayawayBook.Cancel(_id, why.Text, Services.PostedBy(authorization));
            }
            catch (LayawayOverpaidException refused)
            {
                Refused(refused);
                return;
            }
            catch (RegisterBehindException behind)
            {
                Behind(behind, "cancelling it");
                return;
            }
            // The final message is rebuilt from what the book recorded, not from the plan. The
            // cash tender of a refund is negated for display.
            what = string.Join(", ", new[]
            {
                cash != null ? Money.Format(-cash.Tender.Amount) + " back in cash" : null,
                cancelled.ToStoreCredit > 0 ? Money.Format(cancelled.ToStoreCredit) + " to store credit" : null,
                cancelled.Fee > 0 ? Money.Format(cancelled.Fee) + " kept as the fee" : null,
            }.Where(x => x != null));
            // The drawer opens and a refund receipt prints only when the book returned a cash
            // payment.
            if (cash != null)
            {
                await SafeDrawer.OpenAsync(Services.Devices.CashDrawer, new DrawerRequest("layaway refund", Layaway.Opened.Code));
                // The layaway is read again here because the held Layaway is still the copy from
                // before the cancel.
                var receipt = LayawayReceipt.Build(Services.LayawayBook.Find(_id), cash, Services.Settings.Store, Services.Devices.ReceiptPrinter.CharactersPerLine);
                await Services.Devices.ReceiptPrinter.PrintAsync(receipt, CancellationToken.None);
            }
            // For example, "Cancelled: 40 back in cash." in money format, or just "Cancelled."
            // when nothing was paid.
            ActionMessage = "Cancelled" + (what.Length == 0 ? string.Empty : ": " + what) + ".";
            Refresh();
        }

        /// <summary>
        /// Logs which step was not recorded, then shows the exception's message and rereads the
        /// layaway.
        /// </summary>
        private void Behind(RegisterBehindException behind, string doing)
        {
            Services.Log.Write("Sale", $"layaway {Layaway.Opened.Code}: {doing} not recorded - {behind.Message}", false);
            ActionMessage = behind.Message;
            Refresh();
        }

        /// <summary>
        /// Logs using the code carried by the refusal itself, then shows its message and rereads
        /// the layaway.
        /// </summary>
        private void Refused(LayawayOverpaidException refused)
        {
            Services.Log.Write("Sale", "layaway " + refused.Code + ": not recorded - " + refused.Message, false);
            ActionMessage = refused.Message;
            Refresh();
        }
    }
