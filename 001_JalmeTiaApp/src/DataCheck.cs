/*
 * Writes a plain-text report of which data a run would open and in what state, for a run that
 * shows no window. DataSwitch.Selection picks the data from the command line; an in-memory run and
 * data that still needs its first run are only described, and otherwise the SQLite stores and the
 * register keyring are opened to report station, entry count, schema and key states. Each finding
 * is added to one list, which is written to args[1] in one step after a final RESULT line. Run
 * returns 0, or 2 when an error line was added; exceptions of kinds outside the catch filter
 * escape and leave no file.
 */
using System.Globalization;
using JalmeTia.Core;
using JalmeTia.Core.Security;
using JalmeTia.Data.InMemory;
using JalmeTia.Data.Security;
using JalmeTia.Data.Sqlite;
using JalmeTia.App.Infrastructure;
using JalmeTia.Devices.Fakes;

namespace JalmeTia.App;

/// <summary>A check of the data no screen reaches: which data a built program would open, in what
/// state, with which register key. Start the program that way — "JalmeTia.exe --data-check results.txt"
/// (and, to see a migration, --data-folder on the data to look at) — read the file, close the program.</summary>
internal static class DataCheck
{
    /// <summary>
    /// args[0] is the switch that chose this check and args[1] is the results file to write.
    /// </summary>
    public static int Run(string[] args)
    {
        string file = args[1];
        // The version goes first so each report names the build that wrote it.
        var lines = new List<string> { "Program version: " + ProgramVersion.Current.Text };
        int exit = 0;
        try
        {
            // If reading the selection throws an ArgumentException, the catch below turns it into
            // an error line and exit 2.
            DataSelection selection = DataSwitch.Selection(args);
            if (selection.Backend != DataBackend.Sqlite)
            {
                lines.Add("Data: the in-memory demonstration (--demo): nothing is kept.");
            }
            else
            {
                string path = selection.Path;
                lines.Add("Data: " + path + (selection.IsDefaultLocation ? " (this computer's data folder)" : " (named on the command line)"));
                // On this path no stores are opened, and the exit stays 0.
                if (FirstRun.Needed(selection))
                {
                    lines.Add("State: no register data yet - the first run will set this register up.");
                }
                else
                {
                    string databasePath = path;
                    using SqliteStores stores = SqliteStores.Open(databasePath, PosDatabase.StationOf(path) ?? 1, 0, SampleData.Store, FakePlugins.Configuration());
                    // The station is read through a lambda, so the keyring sees the database's
                    // station each time it asks.
                    using var keyring = new RegisterKeyring(KeyWrappers.ForThisMachine(), stores.RegisterKey, () => stores.Database.Station) { MarksHome = false };
                    // Invariant culture makes the counts print the same digits on every locale.
                    lines.Add(string.Create(CultureInfo.InvariantCulture, $"State: register {stores.Database.Station}, {stores.Database.EntryCount} entries, schema {stores.Database.Version}"));
                    // A Ready key in the platform store prints its name, public key and pairing
                    // code; a Ready software key prints the optional reason it is not in the TPM
                    // and its public key; any other state prints the state alone.
                    lines.Add($"Register key: {keyring.State}" + (keyring.State == RegisterKeyState.Ready
                        ? (keyring.PlatformKeyName is { } name
                            ? $", in the TPM ({name}); identity {keyring.Identity!.PublicKey}, pairing code {keyring.Identity.PairingCode}"
                            : ", in software" + (keyring.NotInPlatformReason is { } because ? " - not in the TPM: " + because : string.Empty) + "; identity " + keyring.Identity!.PublicKey)
                        : string.Empty));
                    // Checked only when Ready, because only then is Identity used.
                    if (keyring.State == RegisterKeyState.Ready && OwnKeyStanding.NotListed(stores, keyring.Identity!.PublicKey))
                    {
                        lines.Add("Register key standing: not the key this register's own list names for its number - the register opens to look things up only, and has to join the shop again as a new register to sell.");
                    }
                    lines.Add($"Company data key: {new CompanyKeyring(KeyWrappers.ForThisMachine(), stores.CompanyDataKey).State}");
                    // The else-if chain reports at most one of the two errors, and an
                    // earlier-build seal takes precedence over an unopened key.
                    string? sealedByAnEarlierBuild = DataSwitch.SealedByAnEarlierBuild(path, stores);
                    if (sealedByAnEarlierBuild is not null)
                    {
                        lines.Add("Error: " + sealedByAnEarlierBuild.ReplaceLineEndings(" "));
                        exit = 2;
                    }
                    else if (keyring.State == RegisterKeyState.CouldNotOpen)
                    {
                        lines.Add("Error: " + KeysAtStart.RegisterKeyNotOpened(path).ReplaceLineEndings(" "));
                        exit = 2;
                    }
                }
            }
        }
        catch (Exception error) when (error is ArgumentException or IOException or DatabaseIntegrityException or System.Data.Common.DbException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            lines.Add("Error: " + error.Message.ReplaceLineEndings(" "));
            exit = 2;
        }
        // The result line is always last, so a reader can judge the run from the final line alone.
        lines.Add(exit == 0 ? "RESULT: OK" : "RESULT: ERROR");
        File.WriteAllLines(file, lines);
        return exit;
    }
}
