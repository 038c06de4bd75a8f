namespace JalmeTia.Core;

/// <summary>
/// Every byte string written to external state lives here, under explicit compatibility
/// declaration: each is fixed, and changing one breaks what was written with it.
/// </summary>
public static class ProtocolLabels
{
    public static ReadOnlySpan<byte> BackupKeyWrap
    {
        // Each label's bytes are part of what was written under it, so changing even a newline or
        // a version suffix leaves that data unreadable.
        get => "GarreFen backup key wrap v1"u8;
    }
    public static ReadOnlySpan<byte> CompanyDataKeyId
    {
        // The trailing newline belongs to the label and must stay exactly as it is.
        get => "GarreFen company data key id v1\n"u8;
    }
    public static ReadOnlySpan<byte> CompanyKeyPasswordLock
    {
        // The trailing bar is a separator that belongs to the label.
        get => "company data key password lock v1|"u8;
    }
    public static ReadOnlySpan<byte> AdminApprovalKey
    {
        get => "GarreFen admin approval key v1\n"u8;
    }
    public static ReadOnlySpan<byte> VendorW9Envelope
    {
        get => "vendor w9 envelope v1"u8;
    }
    public static ReadOnlySpan<byte> Secrets
    {
        get => "GarreFen secrets v1"u8;
    }
    public static ReadOnlySpan<byte> RegisterSignature
    {
        get => "GarreFen register signature v1\n"u8;
    }
    public static ReadOnlySpan<byte> Escrow
    {
        // This label carries the product name rather than the GarreFen name, and that spelling is
        // fixed.
        get => "GT-Mall-Manager escrow v1"u8;
    }

    /// <summary>The prefix on every data-key sealing.</summary>
    public const string CompanyDataKeySeal = "GarreFen company data key v2";

    /// <summary>The prefix on a register's own signing-key sealing.</summary>
    public const string RegisterSigningKeySeal = "GarreFen register signing key v1";

    /// <summary>The prefix on a retired data-key sealing written before v2.</summary>
    public const string RetiredUserScopeSeal = "GarreFen company data key v1";

    /// <summary>The prefix on a self-test comparison.</summary>
    public const string SelfTestComparisonSeal = "GarreFen self-test comparison";

    /// <summary>The development key wrapper's label: the trailing NUL says the string ends
    /// there, and must never be gained or lost.</summary>
    public const string DevelopmentKeyWrapper = "GarreFen development key wrapper v1\0";

    /// <summary>The text that precedes a computer's mark's hash.</summary>
    public const string ComputerMark = "computer mark v1\n";

    /// <summary>What a company's register certificate says it is from.</summary>
    public const string RegisterCertificateOrganisation = "GarreFen";

    /// <summary>The start of a sample register's seed.</summary>
    public const string SampleRegisterSeed = "GarreFen sample register ";

    /// <summary>The end of a sample register's seed.</summary>
    public const string SampleRegisterSeedEnd = " - not a secret";

    /// <summary>The label of a manager's admission approval.</summary>
    public const string AdmissionApproval = "GarreFen admission approval v1";

    /// <summary>The prefix on a gift-card code this program issues.</summary>
    public const string GiftCardCode = "ofp-gift-card|";

    /// <summary>The field that names this program in a rendezvous code.</summary>
    public const string BeaconFormatField = "ofp";

    /// <summary>The name a licence's bytes are signed under.</summary>
    public const string Licence = "GT-Mall-Manager licence v1";

    /// <summary>The name a trial licence's bytes are signed under.</summary>
    public const string TrialLicence = "GT-Mall-Manager licence v2";

    /// <summary>The name of the licence verification keys' record.</summary>
    public const string LicenceKeyRoll = "GT-Mall-Manager licence keys v1";

    /// <summary>The name a release package's bytes are signed under.</summary>
    public const string ReleaseManifest = "GT-Mall-Manager release v1";
    /// <summary>
    /// The release line is exact text, and any change in case or spacing breaks a match on it.
    /// </summary>
    public const string ReleaseBuildLine = "build: release";
    /// <summary>
    /// The seat-list name is fixed like every other signed name here.
    /// </summary>
    public const string SeatList = "GT-Mall-Manager seats v1";

    /// <summary>The name an instruction to one shop's program is signed under.</summary>
    public const string SiteInstruction = "GT-Mall-Manager instruction v1";

    /// <summary>The name the current instruction is signed under.</summary>
    public const string SiteInstructionBound = "GT-Mall-Manager instruction v2";

    /// <summary>The name a PIN-reset grant is signed under.</summary>
    public const string PinResetGrant = "GT-Mall-Manager PIN reset v1";

    /// <summary>The name an owner's request to the vendor is signed under.</summary>
    public const string OwnerVendorRequest = "GT-Mall-Manager owner vendor request v1";

    /// <summary>The Google Drive folder backups go to, spelled exactly.</summary>
    public const string GoogleDriveBackupFolder = "GT-Mall-Manager backups";
}
