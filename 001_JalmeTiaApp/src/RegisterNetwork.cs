using System.Windows.Threading;
using JalmeTia.Core.Security;
using JalmeTia.Sync;
using JalmeTia.ViewModels;
using JalmeTia.ViewModels.Sale;

namespace JalmeTia.App;

/// <summary>The register's link to the shop's other registers, joined to the register's screen: what
/// the link says it answers on the screen's thread, and what the screen keeps the link hands on.</summary>
internal static class RegisterNetwork
{
    /// <summary>The admin PIN typed for this computer's join during the first-run setup, kept until the
    /// link that checks the other register with it is made.</summary>
    private static char[]? _setupPin;

    /// <summary>Keeps the join PIN typed during setup for the link the register starts with; it never
    /// refuses one.</summary>
    public static string KeepSetupPin(ReadOnlySpan<char> pin)
    {
        _setupPin = pin.ToArray();
        return null!;
    }

    /// <summary>Hands the link what the register holds for it, and answers its news on the screen.</summary>
    public static void Attach(NetworkSyncLink link, SaleViewModel sale, Dispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(link);
        ArgumentNullException.ThrowIfNull(sale);
        ArgumentNullException.ThrowIfNull(dispatcher);
        // A join PIN typed at setup checks the other register with it from the first connection.
        if (Interlocked.Exchange(ref _setupPin, null) is { } pin)
        {
            if (sale.Services.JoinPin is { } joinPin) joinPin.Give(pin);
            else link.SetJoinPin(pin);
            Array.Clear(pin);
        }
        // The shop's data key goes to a register of this shop that asks, and only when one is held here.
        var secrets = sale.Services.Secrets;
        link.CompanyKey = () => secrets.State == CompanyKeyState.Ready ? secrets.ExportCompanyDataKeyForBackup() : null;
        // A computer waiting to join asks again as soon as it has been let in.
        link.AdmissionReady += (_, _) => dispatcher.BeginInvoke(() => sale.Hold.TryNowAsync());
        // A PIN thrown away after too many wrong guesses is asked for again.
        link.JoinPinDiscarded += (_, _) => dispatcher.BeginInvoke(() =>
        {
            sale.Services.JoinPin?.Forget();
            return sale.Hold.TryNowAsync();
        });
    }

    /// <summary>Starts listening, finding and dialling the other registers; a start that fails is logged
    /// and tried again the next time the register may sell.</summary>
    public static async Task StartAsync(NetworkSyncLink link, RegisterServices services)
    {
        ArgumentNullException.ThrowIfNull(link);
        ArgumentNullException.ThrowIfNull(services);
        try
        {
            await link.StartAsync().ConfigureAwait(false);
        }
        catch (Exception refused) when (refused is System.Net.Sockets.SocketException or IOException or InvalidOperationException)
        {
            services.Log.Write("Sync", "the network link to the other registers did not start: " + refused.Message, false);
            throw;
        }
    }

    /// <summary>Stops the link for good as the program closes, waiting a few seconds at most.</summary>
    public static void Stop(NetworkSyncLink link)
    {
        ArgumentNullException.ThrowIfNull(link);
        Task.Run(() => link.DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(5));
    }
}
