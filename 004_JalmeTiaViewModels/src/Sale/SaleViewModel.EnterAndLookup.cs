using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Linq;
using JalmeTia.Core;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Tax;
using JalmeTia.Data;
using JalmeTia.ViewModels.Customers;
using JalmeTia.ViewModels.Dealers;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Feedback;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Sale;

public sealed partial class SaleViewModel : ObservableObject
{
    /// <summary>
    /// Why a tab off a typed Type box could not stay there - the code is not a used type.
    /// Null when the box holds nothing or a type the list knows.
    /// </summary>
    private string TypeProblem()
    {
        // An empty box is not a problem here; whether a type is required is decided elsewhere.
        if (string.IsNullOrWhiteSpace(TypeCode)) return null;
        var type = _s.ItemTypes.Find(TypeCode);
        // Only an active known type passes; an inactive one gets its own message naming it.
        if (type is { Active: true }) return null;
        return type is null
            ? $"There is no item type {TypeCode.Trim().ToUpperInvariant()}. Pick one (F3)."
            : $"{type.Code} {type.Name} is no longer used. Pick another type (F3).";
    }

    /// <summary>
    /// Recomputes the status line, the tax readout, the running amount and the can-post flag from
    /// the current text. Called on every change, so the clerk never presses a key to find out
    /// whether a line is ready. Its message is never reported as a problem, so it makes no sound.
    /// </summary>
    private void RefreshEntry()
    {
        var (candidate, problem) = ParseEntry();

        OnPropertyChanged(nameof(EntryTaxText));
        OnPropertyChanged(nameof(EntryTaxCode));
        OnPropertyChanged(nameof(EntryTaxed));
        CanPost = candidate is not null;
        // With no complete line the amount still tracks what the numbers alone give, and shows
        // zero when they give nothing.
        EntryAmount = Money.Format(candidate?.Amount ?? EntryNumbersAmount() ?? 0m);
        EntryLargeQuantity = candidate?.IsLargeQuantity
            ?? (NumberText.TryInt(QuantityText, out var qty) && Math.Abs(qty) > 5);

        var fieldsEmpty = string.IsNullOrWhiteSpace(DealerCode) && string.IsNullOrWhiteSpace(Description) && string.IsNullOrWhiteSpace(PriceText);

        // Sign-in is checked first so its message wins over any line problem.
        if (_s.Authorization.SignInRequired)
            SetEntryMessage("Nobody is signed in. Enter signs in.", false);
        else if (!CanPost)
            SetEntryMessage(fieldsEmpty
                ? TypeRequired
                    ? "Vendor, type, description, quantity and price, then Enter. ' repeats the last vendor."
                    : "Vendor, description, quantity and price, then Enter. ' repeats the last vendor."
                : problem ?? string.Empty, false);
        else
            SetEntryMessage("Line ready - Enter posts it." + (EntryLargeQuantity ? " Check the quantity." : string.Empty), false);
    }

    private void SetEntryMessage(string message, bool problem = false, EntryField? flag = null)
    {
        // A problem sounds only when it differs from what is already shown, so repeated refreshes
        // or the same failed Enter do not beep again and again.
        var newProblem = problem && (message != EntryMessage || problem != EntryMessageIsProblem);
        EntryMessage = message;
        EntryMessageIsProblem = problem;
        // The flagged field is cleared whenever the message is not a problem, so a ready or
        // neutral status never leaves a box highlighted.
        FlaggedField = problem ? flag : null;

        if (newProblem)
            Sounds.Play(SoundCue.Error);
    }

    /// <summary>
    /// Enter, Tab, ' or F5 was pressed in a field. Sounds the problem (or completes the ready
    /// line), or moves focus forward; the code-behind focuses the target field.
    /// </summary>
    private async Task EnterAsync(EntryField field)
    {
        if (!await ResolveTypedBoxAsync(field))
            return;

        if (field is EntryField.Type && string.IsNullOrWhiteSpace(TypeCode) && TypeRequired)
        {
            SetEntryMessage(TypeNeeded, true, EntryField.Type);
            FocusRequested?.Invoke(this, EntryField.Type);
            return;
        }
        if (CanPost)
        {
            await PostLineAsync();
            return;
        }

        if (VendorIsAllThatIsMissing())
        {
            SetEntryMessage("A vendor code is needed.", true, EntryField.Dealer);
            FocusRequested?.Invoke(this, EntryField.Dealer);
            return;
        }

        // The first empty required box decides the message, just as a tab's would:
        // usually the one just left.
        if (MissingRequiredField() is { } missing && ParseEntryIgnoringRequired())
        {
            // When the missing box is Type and it is also the next stop, focus simply moves there
            // without sounding, as an ordinary tab would.
            if (missing is EntryField.Type && NextEntryField(field) is EntryField.Type)
            {
                FocusRequested?.Invoke(this, EntryField.Type);
                return;
            }
            SetEntryMessage(RequiredProblem(missing), true, missing);
            FocusRequested?.Invoke(this, missing);
            return;
        }

        // A number-shaped entry is a customer's card, and card numbers are never stored -
        // say so and put the clerk where the offending content is.
        if (CardNumberField() is { } cardField)
        {
            SetEntryMessage("That looks like a card number. Card numbers are never stored - remove it to save.", true, cardField);
            FocusRequested?.Invoke(this, cardField);
            return;
        }

        FocusRequested?.Invoke(this, NextEntryField(field));
    }

    /// <summary>
    /// What Enter or a tab does first with the Dealer or Type box the clerk typed into: takes the
    /// matched suggestion, then a code or name that names exactly one entry; otherwise opens a
    /// lookup with what was typed filtering it. Returns false when it did.
    /// </summary>
    private async Task<bool> ResolveTypedBoxAsync(EntryField field)
    {
        if (field is EntryField.Dealer)
        {
            AcceptDealerSuggestion();
            if (string.IsNullOrWhiteSpace(DealerCode))
                return true;

            if (DealerNamedByBox() is { } dealerCode)
            {
                DealerCode = dealerCode;
                return true;
            }

            NoteVendorNotNamed(DealerCode);
            await LookupDealerAsync();
            return false;
        }

        if (field is EntryField.Type)
        {
            AcceptTypeSuggestion();
            if (string.IsNullOrWhiteSpace(TypeCode))
                return true;

            if (TypeNamedByBox() is { } typeCode)
            {
                TypeCode = typeCode;
                return true;
            }

            await LookupTypeAsync();
            return false;
        }

        return true;
    }

    /// <summary>The code of the one vendor the Dealer box names, or null.</summary>
    private string DealerNamedByBox()
    {
        var named = VendorSearch.Exactly(_s, DealerCode);
        // An inactive vendor still counts when its code is typed exactly, so posting can name it
        // as inactive; an inactive one matched only by name is not taken.
        if (named.Count != 1 || (!named[0].Active && !Core.Sales.Dealer.CodeComparer.Equals(named[0].Code, DealerCode.Trim())))
            return null;
        return named[0].Code;
    }

    /// <summary>The code of the one active type the Type box names, or null.</summary>
    private string TypeNamedByBox()
    {
        var named = ItemType.NamedExactly(_s.ItemTypes.All().Where(t => t.Active), TypeCode);
        return named is { Count: 1 } ? named[0].Code : null;
    }

    /// <summary>
    /// Tab was pressed in a field. Returns false when there is no further tab stop in the entry
    /// row, so focus leaves it the ordinary way.
    /// </summary>
    public async Task<bool> TabAsync(EntryField field)
    {
        if (!await ResolveTypedBoxAsync(field))
            return true;

        if (CanPost)
        {
            await PostLineAsync();
            return true;
        }

        if (NextTabStop(field) is { } next)
        {
            FocusRequested?.Invoke(this, next);
            return true;
        }

        // No required stop remains, so the caller lets focus leave the row normally.
        return false;
    }

    private EntryField? NextTabStop(EntryField field)
    {
        // Walks the enum in declared order up to Discount, so the tab order depends on how
        // EntryField is declared.
        for (var next = field + 1; next <= EntryField.Discount; next++)
        {
            if (next is EntryField.InventoryNumber && !InventoryNumberShown) continue;
            if (next is EntryField.DealerField && !DealerFieldShown) continue;
            if (next is EntryField.Type && !TypeShown) continue;
            // Discount is never required, so with this line it is never a tab stop; it is reached
            // by other means.
            if (next is EntryField.Discount && !DiscountEditable) continue;
            if (TabStopRequired(next))
                return next;
        }
        return null;
    }

    private bool TabStopRequired(EntryField field) => field switch
    {
        EntryField.InventoryNumber => _s.Settings.Store.LineFields.IsRequired(Core.Store.LineField.InventoryNumber),
        EntryField.DealerField => _s.Settings.Store.LineFields.IsRequired(Core.Store.LineField.Dealer),
        EntryField.Discount => false,
        EntryField.Type => TypeRequired,
        _ => true
    };

    /// <summary>The first box holding what looks like a card number, or null.</summary>
    private EntryField? CardNumberField()
    {
        if (CardNumberFilter.ContainsCardNumber(Description)) return EntryField.Description;
        if (CardNumberFilter.ContainsCardNumber(DealerFieldText)) return EntryField.DealerField;
        if (CardNumberFilter.ContainsCardNumber(InventoryNumberText)) return EntryField.InventoryNumber;
        return null;
    }

    private bool VendorIsAllThatIsMissing()
        => string.IsNullOrWhiteSpace(DealerCode) && !string.IsNullOrWhiteSpace(Description)
            && ParseEntry().Item2 == "A vendor code is needed.";

    /// <summary>True when the only thing keeping the line from parsing is an empty required box.</summary>
    private bool ParseEntryIgnoringRequired()
    {
        var (line, problem) = ParseEntry();
        if (line is null && MissingRequiredField() is { } missing)
            return problem == RequiredProblem(missing);
        return false;
    }

    /// <summary>
    /// Takes the Dealer box's matched suggestion. When what was typed names more than one vendor
    /// exactly, the box is left as it is; a single namesake takes it.
    /// </summary>
    public void AcceptDealerSuggestion()
    {
        var typed = DealerTyping.Typed;
        var suggestion = DealerTyping.Accept();
        if (suggestion is null)
            return;

        var namedAlike = VendorSearch.Exactly(_s, typed);
        // Two or more exact namesakes leave the box as typed so the lookup that follows lets the
        // clerk choose; one namesake wins over the suggestion.
        if (namedAlike.Count < 2)
            DealerCode = namedAlike.Count == 1 ? namedAlike[0].Code : suggestion.Code;
    }

    /// <summary>As <see cref="AcceptDealerSuggestion"/>, for a matched entry in the Type box.</summary>
    public void AcceptTypeSuggestion()
    {
        var typed = TypeTyping.Typed;
        var suggestion = TypeTyping.Accept();
        if (suggestion is null)
            return;

        // Only active types can be taken here, matching TypeNamedByBox, so an accepted suggestion
        // is never a retired type.
        var namedAlike = ItemType.NamedExactly(_s.ItemTypes.All().Where(t => t.Active), typed);
        if (namedAlike.Count < 2)
            TypeCode = namedAlike.Count == 1 ? namedAlike[0].Code : suggestion.Code;
    }

    public async Task PostLineAsync()
    {
        // Checked before parsing so a line is never posted, or a sale started, without someone
        // signed in.
        if (SignInRequired)
        {
            SetEntryMessage("Nobody is signed in. Enter signs in.", true);
            return;
        }

        var (line, problem) = ParseEntry();
        if (line is null)
        {
            SetEntryMessage(problem ?? "The line is not complete.", true);
            return;
        }

        var dealer = _s.Dealers.Find(line.DealerCode);
        if (dealer is null)
        {
            SetEntryMessage($"There is no vendor {line.DealerCode}. Pick one.", true, EntryField.Dealer);
            NoteVendorNotNamed(line.DealerCode);
            await LookupDealerAsync();
            return;
        }
        if (!dealer.Active)
        {
            SetEntryMessage($"{dealer.Code} ({dealer.Name}) is not an active vendor.", true, EntryField.Dealer);
            FocusRequested?.Invoke(this, EntryField.Dealer);
            return;
        }

        // The refusal is checked only when the invoice is empty: adding to a sale already open is
        // always allowed, only starting new work can be blocked.
        if (_invoice.IsEmpty && NewWorkRefused() is { } blocked)
        {
            // Refreshes first so the screen reflects whatever state caused the refusal before the
            // message is set.
            RefreshAll();
            SetEntryMessage(blocked.Describe() + " No sale was started.", true);
            FocusRequested?.Invoke(this, EntryField.Dealer);
            return;
        }

        // Dollar discounts need approval each time; a refusal keeps the line in the boxes and
        // moves to the discount for editing.
        if (line.HasDollarDiscount)
        {
            var authorization = await _s.Authorization.RequireAsync(Permission.DollarDiscount, $"{Money.Format(line.DiscountOff)} off {line.DealerCode} {line.Description}");
            if (!authorization.Granted)
            {
                SetEntryMessage(DollarsRefused(authorization), true);
                FocusRequested?.Invoke(this, EntryField.Discount);
                return;
            }
            // The approval is attached to the line before it is added, so the invoice keeps who
            // approved it.
            line = line with { DiscountApproval = DiscountApproval.From(authorization) };
            _s.Log.Write("Sale", $"dollar discount {Money.Format(line.DiscountOff)} off {line.DealerCode} {line.Description}, {line.DiscountApproval.Summary}");
        }

        _invoice.AddLine(line, _s.Clock.Now);
        // Remembered so that ' can repeat this vendor on the next line.
        _lastDealerCode = line.DealerCode;
        Sounds.Play(SoundCue.LinePosted);
        LastAnnouncement = $"Posted {line.Description}, {Money.Format(line.Amount)}. Total {Money.Format(_invoice.Totals.Total)}.";
        // Clears before RefreshAll so the refreshed status reflects the empty row, then the posted
        // announcement replaces it below.
        ClearEntry();
        RefreshAll();
        SelectedLine = Lines.LastOrDefault();
        // Shown as a problem, with a sound, only when posting dropped a store discount.
        SetEntryMessage(LastAnnouncement + StoreDollarsDroppedText(), _invoice.StoreDiscountDropped != 0m);
        FocusRequested?.Invoke(this, EntryField.Dealer);
    }

    private void ClearEntry()
    {
        DealerCode = DealerFieldText = InventoryNumberText = Description = PriceText = string.Empty;
        TypeCode = DefaultTypeCode;
        // Quantity resets to 1 rather than empty, so a single item needs no quantity typed.
        QuantityText = "1";
        DiscountText = DiscountDefaultText;
    }

    private void MoveSelection(int by)
    {
        if (Lines.Count == 0)
            return;

        // With nothing selected the index starts past the end, so moving up by one selects the
        // last line.
        var index = SelectedLine is null ? Lines.Count : Lines.IndexOf(SelectedLine);
        // Clamped so moving past either end stays on the first or last line.
        SelectedLine = Lines[Math.Clamp(index + by, 0, Lines.Count - 1)];
    }

    public LookupViewModel CreateDealerLookup(string query = null)
    {
        var today = SaleDate;
        return new LookupViewModel(
            "Vendor lookup (F3)",
            ("Code", "Vendor", "Booth / sale"),
            q => VendorSearch.Find(_s, q).Select(d => new LookupRow(d, d.Code, d.Name,
                d.Active ? BoothAndSale(d, today) : "inactive", Dimmed: !d.Active)),
            (query ?? DealerCode).Trim(),
            IsReadOnly ? Array.Empty<LookupAction>() : DealerFlows.FormKeys(_s, chooseNew: true));
    }

    private async Task LookupDealerAsync(string query = null)
    {
        var lookup = CreateDealerLookup(query);
        if (await _s.Dialogs.ShowAsync(lookup))
        {
            if (lookup.SelectedValue is Core.Sales.Dealer dealer)
            {
                DealerCode = dealer.Code;
                // A picked vendor jumps to the field after the vendor; cancelling or picking
                // nothing returns to the Dealer box.
                FocusRequested?.Invoke(this, AfterVendor);
                return;
            }
        }
        FocusRequested?.Invoke(this, EntryField.Dealer);
    }

    private string BoothAndSale(Core.Sales.Dealer dealer, DateOnly today)
        => string.Join(" - ", new[] { dealer.Booth, _s.DealerSales.ActiveFor(dealer.Code, today)?.Describe(today) }.Where(p => !string.IsNullOrEmpty(p)));

    private async Task LookupTypeAsync(string query = null)
    {
        var lookup = new LookupViewModel(
            "Type lookup (F3)",
            ("Type", "Name", "Tax Code"),
            q => TypesMatching(q).Select(t => new LookupRow(t, t.Code, t.Name, _invoice.TaxSetup.Category(t.TaxCategory).Name)),
            (query ?? TypeCode).Trim());

        if (await _s.Dialogs.ShowAsync(lookup) && lookup.SelectedValue is ItemType picked)
        {
            TypeCode = picked.Code;
            FocusRequested?.Invoke(this, AfterTypePicked);
            return;
        }

        FocusRequested?.Invoke(this, EntryField.Type);
    }

    private IEnumerable<ItemType> TypesMatching(string q)
        => _s.ItemTypes.All().Where(t => t.Active && t.Matches(q));

    public LookupViewModel CreateCustomerLookup(string query = null)
    {
        return new LookupViewModel(
            "Customer lookup (F3)",
            ("No.", "Customer", "Tax ID / phone"),
            q =>
            {
                var rows = _s.Customers.Search(q)
                    .Select(c => new LookupRow(c, c.Id, c.Name, CustomerDetail(c)));
                // The remove-customer row is offered only with an empty query and a customer
                // already on the sale; picking it passes null to SetCustomer.
                if (_invoice.Customer is not null && q.Length == 0)
                    rows = rows.Prepend(new LookupRow(null, string.Empty, "(no customer - remove from this sale)", string.Empty));
                return rows;
            },
            (query ?? string.Empty).Trim(),
            IsReadOnly ? Array.Empty<LookupAction>() : CustomerFlows.FormKeys(_s, chooseNew: true));
    }

    /// <summary>What a customer lookup row shows beneath the name - the masked Tax ID, else a phone.</summary>
    public static string CustomerDetail(Customer c)
        => !string.IsNullOrEmpty(c.MaskedTaxId) ? $"Tax ID {c.MaskedTaxId}" : c.Phone ?? string.Empty;

    private async Task LookupCustomerAsync(string query = null)
    {
        var lookup = CreateCustomerLookup(query);
        if (await _s.Dialogs.ShowAsync(lookup))
            SetCustomer(lookup.SelectedValue as Customer);
        FocusRequested?.Invoke(this, EntryField.Dealer);
    }

    /// <summary>
    /// The entry-row box F5/F3 last acted on - what the lookup filters by.
    /// </summary>
    public EntryField? FocusedField { get; set; }

    public IAsyncRelayCommand LookupCommand { get; }

    /// <summary>
    /// What F3 filters the lookup by: the box that has it - the type in the Type box,
    /// the dealer anywhere else - trimmed (in every box, not only the Dealer one).
    /// </summary>
    private string LookupTerm => (FocusedField switch
    {
        EntryField.Type => TypeCode,
        EntryField.DealerField => DealerFieldText,
        EntryField.Description => Description,
        EntryField.Quantity or EntryField.Price or EntryField.Discount or EntryField.InventoryNumber => string.Empty,
        _ => DealerCode
    }).Trim();

    private async Task LookupAsync()
    {
        var term = LookupTerm;
        // One search, then the choice: vendors, types and customers that match are all offered.
        var dealers = term.Length == 0 ? new List<Core.Sales.Dealer>() : VendorSearch.Find(_s, term).ToList();
        // Types are searched only when the Type box is shown, so a store without types never
        // offers them.
        var types = term.Length == 0 || !TypeShown ? new List<ItemType>() : TypesMatching(term).ToList();
        var customers = term.Length == 0 ? new List<Customer>() : _s.Customers.Search(term).ToList();

        if (dealers.Count + types.Count + customers.Count == 0)
        {
            // Nothing the lookup knows - offer to create rather than search, with what the
            // clerk typed available.
            await AskWhichLookupAsync(term);
            return;
        }

        var today = SaleDate;
        var which = new LookupViewModel(
            "Lookup (F3) - choose the match",
            ("Kind", "Code", "Name"),
            q =>
            {
                var trimmed = q.Trim();
                // The dialog's own filter repeats the same three searches so editing the query
                // keeps all kinds mixed; an empty query lists nothing.
                return (trimmed.Length == 0 ? [] : VendorSearch.Find(_s, trimmed)).Select(d => new LookupRow(d, "Vendor  " + d.Code, d.Name
                        , d.Active ? BoothAndSale(d, today) : "inactive", Dimmed: !d.Active))
                    .Concat((trimmed.Length == 0 || !TypeShown ? [] : TypesMatching(trimmed)).Select(t => new LookupRow(t, "Type  " + t.Code, t.Name,
                        _invoice.TaxSetup.Category(t.TaxCategory).Name)))
                    .Concat((trimmed.Length == 0 ? [] : _s.Customers.Search(trimmed)).Select(c => new LookupRow(c, "Customer  " + c.Id, c.Name,
                        CustomerDetail(c))));
            },
            term);

        // Cancelling returns focus to the box F3 was pressed in, or the Dealer box if none was
        // recorded.
        if (!await _s.Dialogs.ShowAsync(which))
        {
            FocusRequested?.Invoke(this, FocusedField ?? EntryField.Dealer);
            return;
        }

        switch (which.SelectedValue)
        {
            case Core.Sales.Dealer d:
                DealerCode = d.Code;
                FocusRequested?.Invoke(this, NextEntryField(EntryField.Dealer));
                break;
            case ItemType t:
                TypeCode = t.Code;
                FocusRequested?.Invoke(this, AfterTypePicked);
                break;
            case Customer c:
                SetCustomer(c);
                FocusRequested?.Invoke(this, FocusedField ?? EntryField.Dealer);
                break;
        }
    }

    public void SetCustomer(Customer customer)
    {
        _invoice.SetCustomer(customer);
        RefreshAll();
    }
}
