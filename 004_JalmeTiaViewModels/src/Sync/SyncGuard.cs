using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Security;
using JalmeTia.ViewModels.Dialogs;

namespace JalmeTia.ViewModels.Sync;

/// <summary>Whether month-end work may go ahead: granted, and the warning gone past when it went ahead
/// although another register may still hold sales of the month.</summary>
public sealed record SyncGap(bool Granted, string? Bypassed);

/// <summary>
/// Holds back the month's vendor money - posting the settlement, printing the checks - while another
/// register may have sales of the month this one has not received (<see cref="JalmeTia.Core.Sync.ShopCoverage.MissingFor"/>).
/// Going ahead anyway is asked for, then rides on the same PIN as the work, and is written to the
/// security file once the work is done.
/// </summary>
public static class SyncGuard
{
    /// <summary>Granted at once when nothing of the month may be missing; otherwise the missing is said
    /// and granted only when the one at the register goes ahead anyway.</summary>
    /// <param name="services">The register's services.</param>
    /// <param name="month">The month the work is for.</param>
    /// <param name="title">The title of the question.</param>
    /// <param name="lead">What is held back, said first.</param>
    /// <param name="anyway">The label of the key that goes ahead anyway.</param>
    public static async Task<SyncGap> CheckAsync(RegisterServices services, BillingMonth month, string title, string lead, string anyway)
    {
        // Registers taken out of use on the site never send again, so they hold nothing back.
        var missing = SyncStatus.Without(services.Coverage(), services.GoneOnSite())!.MissingFor(month.Last, month.Name);
        if (missing.Count == 0)
        {
            return new(true, null);
        }

        string warning = string.Join(" ", missing);
        return new(await services.Dialogs.ShowAsync(new ConfirmViewModel(title, lead + " " + warning, anyway)), warning);
    }

    /// <summary>The reason the PIN is asked with: the work, and the warning gone past when there is one.</summary>
    public static string Reason(string what, string? bypassed) =>
        bypassed is null ? what : what + " although this register may not have every sale of the month: " + bypassed;

    /// <summary>Writes down that the work went ahead past the warning, and on whose PIN.</summary>
    public static void RecordOverride(RegisterServices services, string what, string bypassed, AuthorizationResult by)
    {
        string line = $"{what} without every sale of the month, by {by.Operator?.Name ?? services.Settings.Station.StationName}"
            + (by.AdminPinEntered ? " (admin PIN)" : string.Empty) + ": " + bypassed;
        services.Log.Write("Vendor accounts", line);
        services.RecordSecurity(line);
    }
}
