using System.Globalization;
using JalmeTia.Core.Sync;

namespace JalmeTia.ViewModels.Sync;

/// <summary>One backup in the plan or the chooser, with the numbers it covers.</summary>
public sealed record BackupRow(BackupInfo Backup, string Where = "")
{
    /// <summary>The date it was taken, as the backup shows it.</summary>
    public string When => Backup.When;

    /// <summary>The register it is of.</summary>
    public string Register => "Register " + Backup.Register.ToString(CultureInfo.InvariantCulture);

    /// <summary>What it holds, as a number the cashier hears.</summary>
    public string Entries => Backup.Entries.ToString("N0", CultureInfo.InvariantCulture) + " sales and changes";

    /// <summary>The whole row, for a reader: which backup, when, where from.</summary>
    public string AccessibleName =>
        $"Backup of {When}, {Register}, {Entries}" + (Where.Length == 0 ? string.Empty : ", from " + Where);
}
