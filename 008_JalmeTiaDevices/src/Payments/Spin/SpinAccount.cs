using System.Text.Json;

namespace JalmeTia.Devices.Payments.Spin;

/// <summary>
/// The account a request rides on: the terminal a charge is taken at, and the key SPIn is
/// allowed to be asked with.
/// </summary>
/// <remarks>
/// Both are what no other part of this program holds: only the connection that talks to
/// SPIn builds a request, and only it reads one of these back.
/// 'isvId' is optional and is sent only when one was set.
/// </remarks>
public sealed class SpinAccount
{
    /// <summary>
    /// Kept in a field and read only through WriteTo, StatusQuery and the internal AuthKey, so
    /// nothing public shows it.
    /// </summary>
    private readonly string _authKey;

    public SpinAccount(string tpn, string authKey, string? isvId)
    {
        // Empty or null values throw here, so every request carries both a TPN and a key.
        ArgumentException.ThrowIfNullOrEmpty(tpn);
        ArgumentException.ThrowIfNullOrEmpty(authKey);
        Tpn = tpn;
        _authKey = authKey;
        // An empty ISV id counts as none, so WriteTo leaves it out rather than sending an empty
        // value.
        IsvId = string.IsNullOrEmpty(isvId) ? null : isvId;
    }

    /// <summary>The device the charge is taken at, as SPIn names it.</summary>
    public string Tpn { get; }

    /// <summary>The ISV name SPIn is asked with, if one was set.</summary>
    public string? IsvId { get; }

    /// <summary>How the device is shown: by the last four characters of its TPN.</summary>
    public string Shown => $"TPN ending {Tpn[^4..]}";

    /// <summary>The merchant's own SPIn key. Never show it.</summary>
    internal string AuthKey => _authKey;

    /// <summary>Shows the device only, never the key.</summary>
    public override string ToString() => Shown;

    internal void WriteTo(Utf8JsonWriter w)
    {
        w.WriteString("Tpn", Tpn);
        // The key goes under the name "Authkey", as SPIn reads it.
        w.WriteString("Authkey", _authKey);
        if (IsvId is not null)
        {
            w.WriteString("IsvId", IsvId);
        }
    }

    /// <summary>The account as a status query names it, escaped as a URL holds a value.</summary>
    internal string StatusQuery() =>
        "request.tpn=" + Uri.EscapeDataString(Tpn) + "&request.authkey=" + Uri.EscapeDataString(_authKey);
}
