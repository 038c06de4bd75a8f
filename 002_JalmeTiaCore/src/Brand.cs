namespace JalmeTia.Core;

/// <summary>The product's names, addresses, brand marks and colours, kept in one place.</summary>
public static class Brand
{
    /// <summary>The name shown on every screen, window title and fly-out.</summary>
    public const string ProductName = "JalnoVio";

    /// <summary>The same name written for spoken or printed prose.</summary>
    public const string ProductSpokenName = "GT-Mall Manager";

    /// <summary>The short description shown with the name.</summary>
    public const string ProductTagline = "Multi-vendor point of sale";

    /// <summary>The folder name the program and its data live under.</summary>
    public const string FolderName = "JalnoVio";

    /// <summary>The company's legal name, as on the signing certificate.</summary>
    public const string CompanyLegalName = "SelroMex LLC";

    /// <summary>Where the cash register reaches the site.</summary>
    public const string SiteUrl = "https://licensing.vendor.example";

    /// <summary>The site's hostname, where only the name is wanted.</summary>
    public const string SiteHost = "licensing.vendor.example";

    /// <summary>The public website.</summary>
    public const string WebUrl = "https://pos-product.example";

    /// <summary>The public website's hostname, where only the name is wanted.</summary>
    public const string WebHost = "pos-product.example";

    /// <summary>The start of the installer's file name.</summary>
    public const string InstallerFilePrefix = "JalnoVio-Setup";

    /// <summary>The code-signing profile the installer is signed with.</summary>
    public const string SigningProfile = "jalnovio";

    /// <summary>The program icon, inside the source tree.</summary>
    public const string IconIco = "assets/branding/zalbedex.ico";

    /// <summary>The icon as a 128-pixel picture.</summary>
    public const string IconPng128 = "assets/branding/png/zalbedex-icon-128.png";

    /// <summary>The icon's drawing — the file the icon's own pictures are cut from.</summary>
    public const string IconSvg = "assets/branding/zalbedex-icon.svg";

    /// <summary>The logo for use against light backgrounds.</summary>
    public const string LogoLight = "assets/branding/zalbedex-logo-light.png";

    /// <summary>The logo for use against dark backgrounds.</summary>
    public const string LogoDark = "assets/branding/zalbedex-logo-dark.png";

    /// <summary>The main brand colour.</summary>
    public const string ColourPrimary = "#566b4b";

    /// <summary>Primary, darker — hover and pressed states.</summary>
    public const string ColourPrimaryDark = "#2f3d26";

    /// <summary>Accent — focus rings, key highlights.</summary>
    public const string ColourAccent = "#e6c77e";

    /// <summary>Accent, darker.</summary>
    public const string ColourAccentDark = "#a88a45";

    /// <summary>Cream — near-white surfaces.</summary>
    public const string ColourCream = "#f8f3e3";

    /// <summary>The gold rim around the icon's circle.</summary>
    public const string ColourRim = "#d9bb72";
}
