namespace JalmeTia.Core.Site;

/// <summary>The pages of GALBERIX's site a person opens in the browser, and which links are the site's own.</summary>
public static class SitePages
{
    /// <summary>The site's front page.</summary>
    public static Uri Home { get; } = SiteOptions.DefaultBaseUrl;

    /// <summary>Where the shop owner signs in.</summary>
    public static Uri SignIn { get; } = new(Home, "sign-in");

    public static Uri Terms { get; } = new(Home, "terms");

    public static Uri PrivacyPolicy { get; } = new(Home, "privacy");

    public static Uri Downloads { get; } = new(Home, "download");

    /// <summary>Where the owner approves the register showing <paramref name="code"/>.</summary>
    public static Uri Approve(string code) => new(Home, "registers/add?code=" + Uri.EscapeDataString(code));

    /// <summary>Where a new owner makes the shop's account, with the register showing <paramref name="code"/> waiting.</summary>
    public static Uri SignUp(string code) => new(Home, "sign-up?code=" + Uri.EscapeDataString(code));

    /// <summary>Whether a link is one of the site's own pages, over https.</summary>
    public static bool IsOurs(Uri page)
        => page is { IsAbsoluteUri: true } && page.Scheme == Uri.UriSchemeHttps
           && string.Equals(page.Host, Home.Host, StringComparison.OrdinalIgnoreCase);
}
