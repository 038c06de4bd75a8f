using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Data;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Dealers;

/// <summary>
/// Adding, editing and listing vendors, shared by every dealer search.
/// </summary>
public static class DealerFlows
{
    /// <summary>
    /// F2 - adds a vendor.
    /// </summary>
    public const string NewKey = "F2";

    /// <summary>
    /// F5 - edits the HIGHLIGHTED vendor.
    /// </summary>
    public const string ChangeKey = "F5";

    /// <summary>F7 - sorts the vendor list by options (its own option set).</summary>
    public const string SortByOptionsKey = "F7";

    /// <summary>F9 - filters the vendor list to those the shop set differently.</summary>
    public const string SetDifferentlyKey = "F9";

    /// <summary>The heading the vendor list shows its options under.</summary>
    public const string OptionsHeading = "Options";

    /// <summary>
    /// The keys a dealer search offers: F2 adds a vendor, F5 edits the highlighted one.
    /// With `chooseNew` the added vendor is chosen; otherwise it is highlighted.
    /// </summary>
    public static IReadOnlyList<LookupAction> FormKeys(RegisterServices services, bool chooseNew) =>
    [
        new(NewKey, "New vendor",
            chooseNew
                ? "Adds a vendor who is not on the list - the code typed in the search box is filled in - and puts them on the line."
                : "Adds a vendor who is not on the list; the code typed in the search box is filled in.",
            async lookup =>
            {
                // What was typed becomes the suggested code or name.
                var (code, name) = Suggest(services, lookup.Query);
                // A null result means the permission was denied or the form was cancelled, so the
                // list is left untouched.
                var added = await AddAsync(services, code, name);
                if (added is null)
                    return;
                if (chooseNew)
                {
                    // Choosing closes the search with the new vendor, so no refresh follows.
                    lookup.Choose(added);
                    return;
                }

                // Otherwise clear the search and highlight what was just added.
                lookup.Query = string.Empty;
                // Matched by code through the dealer comparer, since the saved vendor need not be
                // the same instance as the row's payload.
                lookup.Refresh(r => r.Value is Dealer dealer && Dealer.CodeComparer.Equals(dealer.Code, added.Code));
            }, false, RailTone.Positive),
        ChangeAction(services, ChangeKey)
    ];

    /// <summary>
    /// The vendor list's own sort and filter, toggled by F7 and F9.
    /// </summary>
    private sealed class VendorListView
    {
        /// <summary>
        /// Both toggles live as long as the list that owns this view, and start off.
        /// </summary>
        public bool ByOptions { get; private set; }
        public bool SetDifferentlyOnly { get; private set; }

        public IEnumerable<LookupRow> Arrange(IEnumerable<LookupRow> rows)
        {
            // An empty Extra means the shop set nothing differently, so those rows drop out under
            // F9.
            var visible = SetDifferentlyOnly ? rows.Where(r => r.Extra.Length > 0) : rows;
            // false sorts before true, so vendors with options come first, grouped by equal option
            // text. The sort is stable, so rows with no options keep the search's order. With F7
            // off, the search's order is kept.
            return ByOptions
                ? visible.OrderBy(r => r.Extra.Length == 0).ThenBy(r => r.Extra, StringComparer.OrdinalIgnoreCase)
                : visible;
        }

        /// <summary>
        /// F7 and F9; neither is offered while the search matches nothing.
        /// </summary>
        public IReadOnlyList<LookupAction> Keys() =>
        [
            new(SortByOptionsKey, "Sort by options",
                "Puts the vendors the shop set differently from its defaults at the top, those with the same options together; press again to sort by code.",
                lookup =>
                {
                    ByOptions = !ByOptions;
                    Show(lookup);
                    return Task.CompletedTask;
                }, false, RailTone.Normal)
            { OfferWhenNoMatches = false },
            new(SetDifferentlyKey, "Set differently only",
                "Shows only the vendors the shop set differently from its defaults (Settings > Vendor accounts), with what is typed; press again to show every vendor.",
                lookup =>
                {
                    SetDifferentlyOnly = !SetDifferentlyOnly;
                    Show(lookup);
                    return Task.CompletedTask;
                }, false, RailTone.Normal)
            { OfferWhenNoMatches = false }
        ];

        private void Show(LookupViewModel lookup)
        {
            // The highlighted vendor is carried across by IDENTITY (the row's payload), not by index.
            var highlighted = lookup.SelectedRow?.Value;
            // Each toggle that is on adds one sentence; with both off the status is empty.
            lookup.Status = string.Join(" ", new[]
            {
                SetDifferentlyOnly ? "Set differently only (F9: everyone)." : null,
                ByOptions ? "Sorted by options (F7: by code)." : null
            }.Where(p => p is not null));
            // When the highlighted vendor is filtered out or nothing was highlighted, no row is
            // highlighted.
            lookup.Refresh(r => highlighted is not null && Equals(r.Value, highlighted));
        }
    }

    /// <summary>Creates a vendor after the add permission resolves. `null` is cancelled or denied.</summary>
    public static async Task<Dealer?> AddAsync(RegisterServices services, string suggestedCode = "", string suggestedName = "")
    {
        ArgumentNullException.ThrowIfNull(services);
        // Adding and editing both ask for the same DealersManage permission.
        var grant = await services.Authorization.RequireAsync(Permission.Dealers, "Adding a vendor");
        if (!grant.Granted)
            return null;

        // The grant is passed to the form.
        var form = new DealerFormViewModel(services, grant, existing: null, suggestedCode, suggestedName);
        // Saved is used only when the dialog returns true. A false result gives null, the same as
        // a denial.
        return await services.Dialogs.ShowAsync(form) ? form.Saved : null;
    }

    /// <summary>Edits a vendor after the shared management permission resolves. `null` is cancelled or denied.</summary>
    public static async Task<Dealer?> ChangeAsync(RegisterServices services, Dealer dealer)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(dealer);
        var grant = await services.Authorization.RequireAsync(Permission.Dealers, $"Editing vendor {dealer.Code}");
        if (!grant.Granted)
            return null;

        // Re-read, so the form opens over the vendor as stored.
        var form = new DealerFormViewModel(services, grant, services.Dealers.ById(dealer.Id) ?? dealer);
        return await services.Dialogs.ShowAsync(form) ? form.Saved : null;
    }

    /// <summary>
    /// F11 - the vendor list. On a read-only register it only sorts and filters.
    /// </summary>
    public static LookupViewModel DealerList(RegisterServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        const string readOnlyNote = "The list reads as before; no vendor is added or changed here.";

        var view = new VendorListView();

        // A non-empty note means a read-only register. That list gets no add, no portal key and no
        // Enter action, and skips the collision check.
        if (ReadOnlyRegister.Note(services, readOnlyNote) is { Length: > 0 } readOnlyNotice)
        {
            return new(
                "Vendors (F11, L)",
                ("Code", "Vendor", "Booths / address"),
                q => view.Arrange(VendorSearch.Find(services, q).Select(d => ListRow(services, d))), "",
                // Only sort and filter stay: nothing is added or changed here.
                view.Keys(),
                null)
            {
                ExtraHeading = OptionsHeading,
                Notice = readOnlyNotice,
                NoticeIsWarning = true
            };
        }

        // Code collisions come first, then alias clashes checked across every vendor (an empty
        // search). Any of them turns the notice into a warning that replaces the usual help text.
        var notes = services.Dealers.Collisions().Select(c => c.Describe())
            .Concat(AliasList.Clashes(
                services.Dealers.Search(string.Empty).Select(d => d.AsAliasOwner()),
                "vendor").Select(c => c.Describe()))
            .ToList();

        // F2, the vendor portal's key where it is on, then the list's own sort and filter;
        // Enter edits the highlighted vendor.
        return new(
            "Vendors (F11, L)",
            ("Code", "Vendor", "Booths / address"),
            q => view.Arrange(VendorSearch.Find(services, q).Select(d => ListRow(services, d))), "",
            [FormKeys(services, false)[0],
             .. (services.Settings.Store.VendorPortal.Enabled
                 ? new[] { VendorPortalFlows.ChangesKey(services) }
                 : Array.Empty<LookupAction>()),
             .. view.Keys()],
            ChangeAction(services, "Enter") with { Label = "Change" })
        {
            ExtraHeading = OptionsHeading,
            Notice = notes.Count > 0
                ? string.Join(" ", notes)
                : "Every vendor, active and not - type a code, a name, a booth or another name they go by. F2 adds one; Enter changes the highlighted one. A vendor is never deleted - turn them off instead. Options shows what the shop set differently from Settings > Vendor accounts.",
            NoticeIsWarning = notes.Count > 0
        };
    }

    /// <summary>
    /// Opens the vendor list.
    /// </summary>
    public static async Task OpenListAsync(RegisterServices services) =>
        await services.Dialogs.ShowAsync(DealerList(services));

    /// <summary>
    /// What a cashier's typed text suggests for a new vendor: a code when it is a valid one
    /// no vendor has yet, otherwise a name when it reads like one. Empty where nothing fits.
    /// </summary>
    public static (string Code, string Name) Suggest(RegisterServices services, string? typed)
    {
        // Null, empty and whitespace-only text all give two empty suggestions.
        ArgumentNullException.ThrowIfNull(services);
        var text = typed?.Trim() ?? string.Empty;
        if (text.Length == 0)
            return (string.Empty, string.Empty);

        // A valid code suggests itself, unless a vendor already has it.
        if (new Dealer(text, "x", null).Problem() is null)
            return services.Dealers.Find(text) is null ? (Dealer.NormaliseCode(text), string.Empty) : (string.Empty, string.Empty);

        // A name needs a letter, and only letters, spaces and & ' - . in it.
        if (!text.Any(char.IsLetter) || !text.All(c => char.IsLetter(c) || c is ' ' or '&' or '\'' or '-' or '.'))
            return (string.Empty, string.Empty);

        // Text here failed as a code but reads as a name, for example "Bob's Books".
        return (string.Empty, text);
    }

    /// <summary>
    /// Edits the highlighted vendor and keeps the highlight on them after saving.
    /// </summary>
    private static LookupAction ChangeAction(RegisterServices services, string gesture) =>
        new(gesture, "Edit vendor",
            "Opens the highlighted vendor's details - name, address, phone, active, their booths, and commission when per-vendor rates are on - to edit and save.",
            async lookup =>
            {
                // Nothing happens when no vendor is highlighted, or when the edit is denied or
                // cancelled.
                if (lookup.SelectedRow?.Value is not Dealer dealer ||
                    await ChangeAsync(services, dealer) is not { } saved)
                {
                    return;
                }

                lookup.Refresh(r => r.Value is Dealer d && Dealer.CodeComparer.Equals(d.Code, saved.Code));
            }, true, RailTone.Normal);

    public static LookupRow ListRow(RegisterServices services, Dealer dealer)
    {
        ArgumentNullException.ThrowIfNull(dealer);
        // The row is marked inactive from the vendor's Active flag. The options string becomes the
        // row's Extra, which F7 and F9 work on.
        return new(dealer, dealer.Code, dealer.Name, ListDetail(services, dealer), !dealer.Active,
            ListOptions(services, dealer));
    }

    /// <summary>
    /// What the shop set differently for this vendor from its own defaults - the
    /// field the list's sort and filter (F7/F9) work on.
    /// </summary>
    public static string ListOptions(RegisterServices services, Dealer dealer)
    {
        ArgumentNullException.ThrowIfNull(services);
        return string.Join(", ", services.Settings.Store.DealerAccounts.VendorOptions.Differences(dealer));
    }

    public static string ListDetail(RegisterServices services, Dealer dealer)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(dealer);
        // Booths are listed as held on today's business date from the register clock, not on the
        // calendar date.
        var on = BusinessDate.Today(services.Clock);
        var booths = string.Join(", ", services.Booths.Current().Of(dealer.Code, on).Select(b => b.Code));
        // Empty city or state parts are dropped, so no stray comma shows.
        var place = string.Join(", ", new[] { dealer.City, dealer.State }.Where(p => !string.IsNullOrEmpty(p)));
        // Empty parts are dropped, so an active vendor with no booths and no place gets an empty
        // detail.
        return
            string.Join(" - ",
                new[] { booths, place, dealer.Active ? null : "inactive" }.Where(p => !string.IsNullOrEmpty(p)));
    }
}
