/*
 * Holds the file, folder, mutex, registry and variable names that earlier builds used, as
 * constants, so install code can find them when moving onto the current names.
 */
namespace JalmeTia.Core.Install;

/// <summary>The names earlier builds used, looked for when an install moves onto the current ones.</summary>
public static class LegacyNames
{
    public const string AppExe = "LordaRexPos.App.exe";
    public const string UpdaterExe = "LordaRexPos.Updater.exe";
    public const string UserFolderName = "LordaRexPos";
    /// <summary>
    /// The Global\ prefix puts a Windows named object in the machine-wide namespace, shared across
    /// all sessions.
    /// </summary>
    public const string MutexPrefix = "Global\\JalnoVio-";
    public const string MachineKey = "SOFTWARE\\SelroMex LLC\\JalnoVio";
    public const string MachineKeyParent = "SOFTWARE\\SelroMex LLC";
    public const string OlderPublisherKey = "SOFTWARE\\SelroMex\\JalnoVio";
    public const string OlderPublisherKeyParent = "SOFTWARE\\SelroMex";
    public const string DataVariable = "LORDAREXPOS_DATA";
    public const string TransferSiteUrlVariable = "LORDAREXPOS_SITE_URL";
}
