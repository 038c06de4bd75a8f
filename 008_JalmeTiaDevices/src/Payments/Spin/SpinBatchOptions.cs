/*
 * Declares the three options a terminal's driver adds for the processor's batch report, and builds
 * that report's client from them. Reports reads both sealed keys and checks the TPN. It returns
 * either a client or an error text, never both. NoReports turns that error, or its absence, into
 * the reason a terminal shows for having no batch report.
 */
using JalmeTia.Devices.Printing;
using JalmeTia.Core.Plugins;
using JalmeTia.Core.Security;
using System.Net.Http;

namespace JalmeTia.Devices.Payments.Spin;

/// <summary>
/// The processor's batch report: the shared-terminal switch and the two
/// Generate-API-key fields a terminal's driver adds, and the plugin's one copy
/// of their wiring.
/// </summary>
public static class SpinBatchOptions
{
    public static readonly PluginOptionDescriptor SharedOption = new(
        "shared-terminal",
        "This terminal is shared by more than one register",
        PluginOptionType.Toggle,
        "false",
        Help: "On when the same card terminal (one TPN) takes cards for "
            + "other registers too: its batch then holds their cards, and the Z "
            + "report sets this register's cards beside it as its share.");

    public static readonly PluginOptionDescriptor ApiKeyOption = new(
        "ipospays-api-key", "iPOSpays API key", PluginOptionType.Secret, "",
        Help: "Optional: from the iPOSpays portal (Settings > Generate "
            + "API & Secret Key), for the processor's batch report beside the "
            + "Z report and its status check for a card the terminal could not "
            + "answer for. Kept sealed on this register; never shown again.");

    public static readonly PluginOptionDescriptor SecretKeyOption = new(
        "ipospays-secret-key", "iPOSpays secret key", PluginOptionType.Secret, "",
        Help: "The secret key generated with the API key. Kept sealed "
            + "on this register; never shown again.");

    /// <summary>Why a terminal has no processor's batch report, from the error <see cref="Reports"/> gave.</summary>
    internal static string NoReports(string? error) => error is null
        ? "the processor's batch report needs the iPOSpays API key and secret key (Settings, F12)"
        : "the processor's reports are not set up: " + error;

    /// <summary>
    /// Checks run in a set order, so the first problem found is the one reported: an unreadable
    /// key, then a missing key, then a bad TPN.
    /// </summary>
    internal static (IPosPaysReports? Reports, string? Error) Reports(
        PluginOptions options, ISecretProtector secrets, HttpClient http,
        bool sandbox, string tpn, DeviceLog log, TimeSpan limit,
        Func<TimeSpan, CancellationToken, Task> wait)
    {
        var api = options.GetSecret(ApiKeyOption, secrets);
        var secret = options.GetSecret(SecretKeyOption, secrets);
        // Unreadable wins over empty, so a broken seal is reported even when the other key was
        // never entered; with both unreadable, the message names the API key.
        if (api.State == SecretState.Unreadable || secret.State == SecretState.Unreadable)
        {
            return (null, $"the {(api.State == SecretState.Unreadable
                ? ApiKeyOption : SecretKeyOption).EnterAgainMessage} (Settings, F12)");
        }
        string apiKey = api.Value, secretKey = secret.Value;
        if (string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(secretKey))
        {
            // A null error means both keys are in the same state with no value, which NoReports
            // reads as keys never entered; one key without the other gets its own message.
            return (null, api.State == secret.State ? null
                : "they need both the API key and the secret key (Settings, F12)");
        }
        // The TPN must be 10 to 12 ASCII letters or digits: "AB12345678" passes, and "AB-1234567"
        // fails on the hyphen.
        if (tpn.Length is < 10 or > 12 || !tpn.All(char.IsAsciiLetterOrDigit))
        {
            return (null, "they need the terminal's TPN, 10 to 12 letters or digits (Settings, F12)");
        }
        // The client gets the trimmed keys and the caller's wait, the same one the plugin uses for
        // its other polling.
        return (new IPosPaysReports(http, sandbox, apiKey.Trim(), secretKey.Trim(), tpn, log, limit)
        {
            Wait = wait,
        }, null);
    }
}
