using JalmeTia.Core.Security;
using JalmeTia.Core.Sales;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Customers;

/// <summary>
/// Adding and changing regular customers from the operator screen.
/// </summary>
public static class CustomerFlows
{
    public const string NewKey = "F2";
    public const string ChangeKey = "F5";

    /// <summary>The gestures a customer lookup offers: New and Edit.</summary>
    public static IReadOnlyList<LookupAction> FormKeys(RegisterServices services, bool chooseNew) =>
    [
        new LookupAction(NewKey, "New customer",
            chooseNew
                ? "Adds a customer who is not on the list - a name typed in the search box is filled in - and puts them on the sale."
                : "Adds a customer who is not on the list; a name typed in the search box is filled in.",
            async lookup =>
            {
                // Only names pass through; a phone number or other search text suggests nothing,
                // and the form then starts empty.
                var added = await AddAsync(services, SuggestName(lookup.Query));
                if (added is null) return;
                // A lookup opened to choose takes the new customer straight onto the sale.
                if (chooseNew) lookup.Choose(added);
                else
                {
                    // The picker stays open to pick: clear the search back to the full list so the new
                    // customer shows up in it.
                    lookup.Query = string.Empty;
                    // The predicate picks the row that is selected once the list reloads, here the
                    // customer just added.
                    lookup.Refresh(r => r.Value is Customer c && c.Id == added.Id);
                }
            }, false, RailTone.Positive),
        ChangeAction(services, ChangeKey),
    ];

    /// <summary>
    /// Asks for the clearance to manage customers, opens a fresh <see cref="CustomerFormViewModel"/>
    /// and returns the saved customer; <c>null</c> when refused or dismissed.
    /// </summary>
    public static async Task<Customer?> AddAsync(RegisterServices services, string suggestedName = "")
    {
        ArgumentNullException.ThrowIfNull(services);
        // Nothing opens until clearance is granted; the granted result goes on to the form so the
        // save is recorded under it.
        var authorized = await services.Authorization.RequireAsync(Permission.Customers, "Adding a customer");
        if (!authorized.Granted) return null;

        var form = new CustomerFormViewModel(services, authorized, suggestedName: suggestedName);
        // A dismissed dialog gives null even if the form had set Saved.
        return await services.Dialogs.ShowAsync(form) ? form.Saved : null;
    }

    /// <summary>Opens the selected <paramref name="customer"/> for change; <c>null</c> when dismissed.</summary>
    public static async Task<Customer?> ChangeAsync(RegisterServices services, Customer customer)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(customer);

        // The reason names only the customer number, so the request carries no name or tax ID.
        var authorized = await services.Authorization.RequireAsync(Permission.Customers,
            $"Editing customer {customer.Id}");
        if (!authorized.Granted) return null;

        // Look the row up again rather than editing the caller's snapshot; when it is no longer found,
        // the snapshot is opened.
        var current = services.Customers.Search(customer.Id).FirstOrDefault(c => c.Id == customer.Id);
        var form = new CustomerFormViewModel(services, authorized,
            existing: current ?? customer);
        return await services.Dialogs.ShowAsync(form) ? form.Saved : null;
    }

    /// <summary>
    /// A customer name from a lookup's search text: the text typed, trimmed, when it has a letter in
    /// it and only characters a name carries (letters, spaces and ' - , &amp; .); empty otherwise, so
    /// a phone number used to search suggests nothing.
    /// </summary>
    public static string SuggestName(string? typed)
    {
        var name = (typed ?? string.Empty).Trim();
        // Both tests are needed: All alone passes a blank or punctuation-only string, and Any
        // alone passes digits. "O'Neil & Co." is kept and "555-0101" gives empty.
        return name.Any(char.IsLetter) && name.All(c =>
            char.IsLetter(c) || c is ' ' or '\'' or '-' or ',' or '&' or '.') ? name : string.Empty;
    }

    private static LookupAction ChangeAction(RegisterServices services, string gesture) =>
        new(gesture, "Edit customer",
            "Opens the highlighted customer's details - name, phone and tax ID - to edit and save.",
            async lookup =>
            {
                // With no highlighted customer the key does nothing, and no clearance is asked
                // for.
                if (lookup.SelectedRow?.Value is not Customer customer) return;
                var saved = await ChangeAsync(services, customer);
                if (saved is null) return;

                // Refresh re-selects the row that was changed.
                lookup.Refresh(row => row.Value is Customer c && c.Id == saved.Id);
            }, true, RailTone.Normal);
}
