namespace JalmeTia.Core.Site;

/// <summary>Where GALBERIX's site is, and how long a call to it may take.</summary>
public sealed record SiteOptions(Uri BaseUrl)
{
    /// <summary>The site every build talks to, unless a development build is pointed elsewhere.</summary>
    public static readonly Uri DefaultBaseUrl = new("https://reg.vendor.example/");

    /// <summary>Whether this is the site every build talks to.</summary>
    public bool IsDefault => BaseUrl == DefaultBaseUrl;

    /// <summary>The site's host name, to say which site it is.</summary>
    public string Host => BaseUrl.Host;

    /// <summary>How long one attempt may take, reply included: a screen waits on it.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>How long making the connection may take.</summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The options for this start: the site in <paramref name="siteUrl"/> on a development build
    /// (read from its developer variable), <see cref="DefaultBaseUrl"/> otherwise.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="siteUrl"/> is not an https address.</exception>
    public static SiteOptions From(IReadOnlyList<string> args, string? siteUrl, bool developerBuild)
    {
        ArgumentNullException.ThrowIfNull(args);
        // A release build talks to the vendor's own site, whatever the computer sets.
        if (!developerBuild || string.IsNullOrWhiteSpace(siteUrl)) return new SiteOptions(DefaultBaseUrl);
        if (!Uri.TryCreate(siteUrl.Trim(), UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException($"{EnvironmentVariables.SiteUrl} is {siteUrl}: the site is an https address.", nameof(siteUrl));
        // The base ends in '/', so the paths the register calls resolve under it.
        return new SiteOptions(url.AbsoluteUri.EndsWith('/') ? url : new Uri(url.AbsoluteUri + "/"));
    }
}
