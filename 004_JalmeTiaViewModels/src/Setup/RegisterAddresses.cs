using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace JalmeTia.ViewModels.Setup;

/// <summary>
/// How SETTINGS reads a line of register addresses, and how either half judges one.
/// </summary>
/// <remarks>
/// <b>Address:port</b> (192.0.2.10:9199), the port optional. A line of several is split on commas, semicolons,
/// spaces or tabs, each address kept once.
/// </remarks>
public static partial class RegisterAddresses
{
    public static IReadOnlyList<string> Split(string typed)
    {
        var found = new List<string>();
        foreach (var entry in (typed ?? string.Empty).Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Duplicates are compared ignoring case, and the first spelling typed is the one kept:
            // "Till1,TILL1" gives one entry, "Till1".
            if (!found.Contains(entry, StringComparer.OrdinalIgnoreCase)) found.Add(entry);
        }

        return found;
    }

    /// <summary>
    /// What is wrong with a line of addresses, in the words the screen shows - or null for nothing.
    /// </summary>
    public static string? Problem(string typed)
    {
        foreach (var address in Split(typed))
        {
            // Only the first bad address is reported, even when several are wrong.
            if (!Valid(address)) return $"\"{address}\" is not an address: type the other register's computer name or IP address (192.0.2.10), and :port only if it was started with another port.";
        }

        return null;
    }

    /// <summary>
    /// Whether one address is well formed: an IP address or a computer's name, with or without the port, a name
    /// of a valid shape and a port that reads as 1-65535.
    /// </summary>
    public static bool Valid(string address)
    {
        ArgumentNullException.ThrowIfNull(address);

        // "host:port" either way: an IP literal is usually written with one (192.0.2.10:9199).
        if (IPEndPoint.TryParse(address, out var endpoint))
        {
            // ":0" is turned away as port zero. A bare address with no port also parses here, with
            // port 0, but it does not end in ":0", so it passes.
            return !address.EndsWith(":0", StringComparison.Ordinal)
                && !IPAddress.Any.Equals(endpoint.Address)
                && !IPAddress.Broadcast.Equals(endpoint.Address);
        }

        // The last colon splits off the port, so "till:80:90" leaves "till:80" as the host, and
        // the host pattern rejects it.
        var separator = address.LastIndexOf(':');
        var host = separator < 0 ? address : address[..separator];
        // NumberStyles.None turns away signs and spaces, so "+80" and " 80" fail, while "09199"
        // reads as 9199.
        if (separator >= 0 && (!int.TryParse(address[(separator + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535))
        {
            return false;
        }

        // Shapes only - whether such a name RESOLVES belongs where it is reached. A label of more than 63
        // characters, or one that starts or ends with a hyphen, resolves nowhere.
        return host is { Length: > 0 and <= 253 } && HostName().IsMatch(host);
    }

    /// <summary>
    /// Each label is 1 to 63 characters of letters, digits and hyphens and does not start or end
    /// with a hyphen; the labels are joined by single dots, with no trailing dot.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?(\.[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*$")]
    private static partial Regex HostName();
}
