using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sales;
using JalmeTia.Data;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels.Customers;

/// <summary>
/// Adding or changing a regular customer. Saving writes straight to the customer store.
/// </summary>
public sealed partial class CustomerFormViewModel : DialogViewModel
{
    private readonly RegisterServices _s;
    private readonly AuthorizationResult _auth;
    private readonly Customer? _existing;

    /// <summary>The file version the open form read, so saving can refuse a change beneath it.</summary>
    private readonly Guid? _loadedVersion;

    /// <summary>Opens the form to add a customer, or to change <paramref name="existing"/>.</summary>
    /// <param name="auth">The clearance to manage customers; the change is recorded under it.</param>
    /// <param name="existing">The customer being changed, or <c>null</c> to add.</param>
    /// <param name="suggestedName">The name a new customer's form starts with.</param>
    public CustomerFormViewModel(RegisterServices services, AuthorizationResult auth,
        Customer? existing = null, string suggestedName = "")
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(auth);
        _s = services;
        _auth = auth;

        // The caller's snapshot is what was LISTED, so fetch the row actually being changed, with its
        // version, to edit and pass to the write.
        if (existing is not null && services.Customers.Loaded(existing.Id) is (var loaded, var version))
        {
            existing = loaded;
            _loadedVersion = version;
        }

        _existing = existing;

        // Only a new customer takes the suggested name; an existing one keeps its stored name.
        Name = existing?.Name ?? suggestedName.Trim();
        Phone = existing?.Phone ?? string.Empty;

        // Claim what is being changed so two registers cannot both save over it - a brand-new row has
        // nothing to claim. The write still carries the version, so a save cannot overwrite a row
        // changed beneath it.
        if (existing is not null)
        {
            // The claim is held in the operator's name, which is how the other register can say
            // who has it.
            Lease = new RecordLease(services.LeaseDesk(auth.Operator.Name),
                LeaseKeys.Customer(existing.Id), "customer " + existing.Id);
            // Re-test editability, and the actions, whenever the claim changes.
            Lease.PropertyChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(IsEditable));
                RefreshActions();
            };
            // Open runs after the handler is attached, so the first claim state already updates
            // IsEditable and the actions.
            Lease.Open();
            // Released on any close, saved or dismissed.
            CloseRequested += (_, _) => Lease.Dispose();
        }
    }

    /// <summary>Whether this is a new regular rather than a change to one already in the store.</summary>
    public bool IsNew => _existing is null;

    /// <summary>The customer's number - assigned by the register when a new one is saved.</summary>
    public string Number => _existing?.Id ?? Saved?.Id ?? "New";

    /// <summary>
    /// A note beside <see cref="Number"/>: a new customer's number is given when the save lands; an
    /// existing customer's number cannot change.
    /// </summary>
    public string NumberNote => IsNew ? " - the register gives the next number when you save" : " - the number cannot change";

    /// <summary>
    /// IsNew is false only when _existing is set, so the null-forgiving access cannot fail here.
    /// </summary>
    public override string Title => IsNew ? "New customer" : $"Edit customer {_existing!.Id}";

    /// <summary>The customer's name - required, though nothing else on the form is.</summary>
    [ObservableProperty] public partial string Name { get; set; }

    /// <summary>The customer's phone number, or empty.</summary>
    [ObservableProperty] public partial string Phone { get; set; }

    /// <summary>Why saving was refused, or <c>null</c>.</summary>
    [ObservableProperty] public partial string? Problem { get; set; }

    /// <summary>Whether a tax ID is being typed; <see cref="TaxIdStatus"/> says what it will do.</summary>
    [ObservableProperty] public partial bool TypingTaxId { get; private set; }

    /// <summary>
    /// Any edit clears the last refusal so an old message does not stay beside new input.
    /// </summary>
    partial void OnNameChanged(string value) => Problem = null;

    partial void OnPhoneChanged(string value) => Problem = null;

    /// <summary>
    /// What the customer's tax ID is - or will be when saved. The number on file is shown only masked.
    /// </summary>
    public string TaxIdStatus
    {
        get
        {
            // A typed ID wins over an in-session removal.
            if (_typedTaxId is null && _taxIdCleared) return
                _existing?.HasTaxId == true
                    ? "The number on file is removed when you save."
                    : "None on file.";
            if (_typedTaxId is null) return _existing?.HasTaxId == true
                ? "On file: " + _existing.MaskedTaxId
                : "None on file.";
            return _existing?.HasTaxId == true
                ? "You are typing a number - it replaces the one on file when you save."
                : "You are typing a number - it is on file when you save.";
        }
    }

    /// <summary>The row as written, once saved: a sale is given this name straight away.</summary>
    public Customer? Saved { get; private set; }

    /// <summary>The claim held on the row being changed; <c>null</c> for a new customer.</summary>
    public RecordLease? Lease { get; }

    /// <summary>Whether this register may save - always, for a new row; false while another holds it.</summary>
    public bool IsEditable => Lease?.IsEditable ?? true;

    private IAsyncRelayCommand? _takeOver;

    /// <summary>
    /// Take over is offered only while another register holds the claim; a new customer has no
    /// claim, so it is never offered.
    /// </summary>
    public IAsyncRelayCommand TakeOverCommand => _takeOver ??=
        new AsyncRelayCommand(TakeOverAsync, () => Lease?.IsHeldElsewhere ?? false);

    private async Task TakeOverAsync()
    {
        // A non-null result from TakeOverAsync is the refusal text, shown as the problem.
        if (Lease is not null && await Lease.TakeOverAsync() is { } refusal)
            Problem = refusal;
    }

    protected override string AcceptLabel => "Save customer";

    // Nothing is saved while another register holds the row.
    protected override bool CanAccept() => IsEditable;

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new("Enter", AcceptLabel, new RelayCommand(Save, CanAccept), RailTone.Primary, true, null)
        {
            Help = "Saves the customer - a new one gets the register's next number. A tax ID typed is "
                + "sealed as it is saved."
        },
        new("Alt+L", "Remove tax ID",
            new RelayCommand(ClearTaxId, () => CanClearTaxId), RailTone.Normal, true, null)
        {
            Help = "Removes the tax ID - the one on file, or the number being typed - so the "
                + "customer has none when you save."
        },
        new("Alt+K", "Take over", TakeOverCommand, RailTone.Normal, false, null)
        {
            Help = "When another register has this customer open (the banner says who), takes it over "
                + "so it can be changed here - needs the admin PIN, and is recorded. The other "
                + "register's form then shows it read-only."
        },
        new("Esc", "Cancel", new RelayCommand(Cancel), RailTone.Normal, true, null)
        {
            Help = "Closes the form; nothing is saved."
        },
    ];

    /// <summary>The tax ID as it is being typed.</summary>
    public string TaxIdText
    {
        get => _taxIdBox;
        set => Typed(value);
    }

    /// <summary>Types a tax ID from outside the form's own box, and tells the box it changed.</summary>
    public void EnterTaxId(string? typed)
    {
        Typed(typed);
        OnPropertyChanged(nameof(TaxIdText));
    }

    private string _taxIdBox = string.Empty;
    private string? _typedTaxId;
    private bool _taxIdCleared;

    private void Typed(string? typed)
    {
        // The box keeps the raw text, spaces and all, while only the trimmed, non-empty value
        // counts as a typed ID.
        _taxIdBox = typed ?? string.Empty;
        var value = typed?.Trim();
        _typedTaxId = value is { Length: > 0 } ? value : null;
        // Typing reverses an earlier removal back to plain replace/add.
        if (_typedTaxId is not null) _taxIdCleared = false;
        TypingTaxId = _typedTaxId is not null;
        // A fresh entry clears the last refusal.
        Problem = null;
        OnPropertyChanged(nameof(TaxIdStatus));
        RefreshActions();
    }

    public void ClearTaxId()
    {
        // Pressing the key while clearing is not allowed does nothing, so a read-only form cannot
        // change its state.
        if (!CanClearTaxId) return;

        _typedTaxId = null;
        _taxIdBox = string.Empty;
        // Remembered here; the removal is written when the customer is saved.
        _taxIdCleared = true;
        TypingTaxId = false;
        Problem = null;
        OnPropertyChanged(nameof(TaxIdText));
        OnPropertyChanged(nameof(TaxIdStatus));
        RefreshActions();
    }

    /// <summary>Available while saving is permitted, then while typed or while a tax ID remains.</summary>
    public bool CanClearTaxId => IsEditable && (_typedTaxId is not null || _existing?.HasTaxId == true);

    /// <summary>Saves when this register may; the customer is checked and written as it is accepted.</summary>
    public void Save()
    {
        // Checked again here because Save can be called directly, not only through the command
        // that already tests CanAccept.
        if (CanAccept()) Accept();
    }

    protected override bool OnAccepting()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            Problem = "A customer needs a name.";
            return false;
        }
        // No field may carry what reads as a payment card number.
        Problem = CardNumberFilter.RefusalFor(Name, Phone, _typedTaxId);
        if (Problem is not null) return false;

        // A new customer gets an empty Id, and the store gives the number; an empty phone is
        // stored as null.
        var detail = new Customer(_existing?.Id ?? string.Empty, Name.Trim(),
            Phone: Phone.Trim().Length > 0 ? Phone.Trim() : null);
        try
        {
            // Precedence: a typed ID is sealed; a removal keeps none; a clear stored ID is sealed
            // now; an already sealed one is copied as it is; otherwise there is none.
            detail = _typedTaxId is not null
                ? detail.WithTaxIdSealed(_typedTaxId, _s.Secrets)
                : _taxIdCleared
                    ? detail                      // nothing to bring over - the removal stands
                    : _existing?.HasTaxId == true
                        ? _existing.HasClearTaxId
                            ? detail.WithTaxIdSealed(_existing.TaxId, _s.Secrets)
                            : detail with { SealedTaxId = _existing.SealedTaxId,
                                            TaxIdShown = _existing.TaxIdShown }
                        : detail;
        }
        catch (TaxIdRefusedException ex)
        {
            Problem = ex.Message;
            return false;
        }

        // The change is recorded under the clearance given when the form opened, not one asked for
        // at save time.
        var by = ChangedBy.Of(_auth);
        try
        {
            // The change carries _loadedVersion so the store can refuse a write over a row changed
            // since it was read.
            Saved = IsNew
                ? _s.Customers.Add(detail, by)
                : _s.Customers.Change(detail, _loadedVersion, by);
        }
        catch (Exception ex) when (
            ex is CustomerChangedMeanwhileException or CustomerNumberTakenException
                or ArgumentException or HeldRecordException or RegisterRetiredException
                or RegisterBehindException)
        {
            // The row was changed since this form read it, its number is already another's, no
            // register may write this drive's rows, or the file in the drive is one this version must
            // not rewrite: refuse rather than clobber.
            Problem = ex.Message;
            return false;
        }
        // Number now reads Saved.Id, so a new customer's assigned number appears.
        OnPropertyChanged(nameof(Number));

        // The log records that the tax ID changed, never its value.
        var taxIdNote = _typedTaxId is null
            ? _taxIdCleared && _existing?.HasTaxId == true ? ", tax ID removed" : string.Empty
            : _existing?.HasTaxId == true ? ", tax ID replaced" : ", tax ID added";
        // The log says when the admin PIN was used, which tells a supervisor-cleared change from
        // one made by the operator alone.
        var heldUnder = _auth.AdminPinEntered
            ? $"{_auth.Operator.Name}, admin PIN"
            : _auth.Operator.Name;
        _s.Log.Write("Customers",
            $"{(IsNew ? "added" : "edited")} customer {Saved!.Id}{taxIdNote} - by {heldUnder}");
        return true;
    }
}
