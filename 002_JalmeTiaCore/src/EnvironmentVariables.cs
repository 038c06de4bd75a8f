namespace JalmeTia.Core;

/// <summary>
/// The environment variables the program reads, in one place - the site's web address,
/// the transfer site's address and where the data folder lives among them.
/// </summary>
public static class EnvironmentVariables
{
    public const string SiteUrl = "GTMM_SITE_URL";

    public const string TransferSiteUrl = "GTMM_TRANSFER_SITE_URL";

    public const string Data = "GTMM_DATA";

    /// <summary>The licence verification public key in development copies.</summary>
    public const string LicencePublicKey = "GTMM_LICENCE_PUBLIC_KEY";

    /// <summary>The development-only release test key.</summary>
    public const string ReleaseTestKey = "GTMM_RELEASE_TEST_KEY";

    /// <summary>The names a setting was known by before this one - each still read for a
    /// while, so a computer's script does not stop working the day the names turn over.</summary>
    public static IReadOnlyDictionary<string, string> Renamed { get; } = new Dictionary<string, string>
    {
        ["GARREFEN_DATA"] = Data,
        ["GARREFEN_SITE_URL"] = TransferSiteUrl,
    };

    /// <summary>The setting, an empty value standing for none at all - so a script that
    /// leaves the variable defined with nothing in it falls through to the default the
    /// way an unset one does.</summary>
    /// <remarks>A setting may be known by more than one name - the old software's name for
    /// the same setting is still read for a while, so a computer's own script does not stop
    /// working the day the name turns over. The new name wins when both are set.</remarks>
    public static string? Read(string name, Func<string, string?> read)
    {
        ArgumentNullException.ThrowIfNull(read);
        // An empty value counts the same as unset, so the old name gets its turn.
        if (read(name) is { Length: > 0 } set)
        {
            return set;
        }

        // Only old names that map to this name are tried, in the order of the dictionary; a name
        // with no old one ends with null.
        foreach (var alias in Renamed)
        {
            if (alias.Value != name)
            {
                continue;
            }

            if (read(alias.Key) is { Length: > 0 } old)
            {
                return old;
            }
        }

        return null;
    }
}
