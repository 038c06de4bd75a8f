namespace JalmeTia.Core.Update;

/// <summary>Who signed an installer, asked of the certificate itself, never of its label.</summary>
public interface IInstallerSignature
{
    /// <summary>
    /// The signer is read from the certificate itself, never from the file's name or label.
    /// </summary>
    SignatureCheck Check(string path);
}

/// <summary>The site paths the update check uses.</summary>
public static class UpdateFeed
{
    /// <summary>
    /// Paths on the site, relative to Brand.SiteUrl.
    /// </summary>
    public const string CheckPath = "/api/v1/updates/check";
    public const string LatestPath = "/api/v1/updates/latest";
}
