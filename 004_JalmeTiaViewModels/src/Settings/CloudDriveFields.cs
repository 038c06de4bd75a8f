using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using JalmeTia.Core.Backup;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// The editable form of one cloud drive's backup section: whether to back up there, how many to
/// keep, when in its own day, and on which of its own days - plus the connection it wraps. OneDrive
/// and Drive are the same shape, so each drive has one of these rather than two copies of the
/// clock-time validation and the marking of its settings changed.
/// </summary>
public sealed partial class CloudDriveFields : ObservableObject
{
    private static readonly string[] TimeFormats = ["H:mm", "HH:mm", "Hmm", "HHmm"];

    private string? _sealedToken;
    private bool _reconnected;

    public CloudDriveFields(string driveName)
    {
        DriveName = driveName;
        Account = string.Empty;
    }

    /// <summary>The drive's name, which appears on its own labels.</summary>
    public string DriveName { get; }

    [ObservableProperty]
    private bool _use;

    /// <summary>The signed-in account, shown so a connection to the wrong drive can be seen.</summary>
    [ObservableProperty]
    public partial string Account { get; private set; }

    [ObservableProperty]
    private string _keepText = "30";

    [ObservableProperty]
    private string _atText = string.Empty;

    [ObservableProperty]
    private string _daysText = string.Empty;

    public string UseLabel => "Back up to the shop's own " + DriveName;
    public string KeepLabel => "Backups to keep in " + DriveName;
    public string AtLabel => DriveName + "'s own time, blank for the daily time";
    public string DaysLabel => DriveName + "'s days, like Mon, Fri - blank for every day";

    /// <summary>Whether there is a connection.</summary>
    public bool IsConnected => _sealedToken is { Length: > 0 };

    /// <summary>Whether there is a connection, or what will need connecting.</summary>
    public string StateText => IsConnected ? "Connected as " + Account : "Not connected yet - " + ConnectKey + " connects it, then this can be ticked";

    /// <summary>
    /// Any drive other than OneDrive is offered Alt-G.
    /// </summary>
    public string ConnectKey => DriveName == "OneDrive" ? "Alt-O" : "Alt-G";

    /// <summary>Fills the fields from the machine's settings; the connection is kept aside, sealed, and may not be connected at all.</summary>
    internal void Load(BackupDestinationSettings? saved)
    {
        _sealedToken = saved?.SealedToken;
        // A freshly loaded token is not new, so Apply keeps the stored one over it.
        _reconnected = false;
        Account = saved?.Account ?? string.Empty;
        // Ticked only when the drive has a saved section; a missing section loads as unticked with
        // the default keep of 30.
        Use = saved is not null;
        KeepText = (saved?.Keep ?? 30).ToString(CultureInfo.InvariantCulture);
        AtText = saved?.At?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? string.Empty;
        DaysText = saved?.Days is null ? string.Empty : saved.DaysText;
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(StateText));
    }

    /// <summary>Keeps a connection just made, marked as new so it replaces the stored one.</summary>
    internal void Connected(string account, string sealedToken)
    {
        _sealedToken = sealedToken;
        _reconnected = true;
        Account = account;
        Use = true;
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(StateText));
    }

    /// <summary>Checks the typed values into a destination's settings, or names the first problem found.</summary>
    internal Typed? Build(out string? problem)
    {
        problem = null;

        // A drive not in use skips every check, so bad typed values there never block saving;
        // Apply then drops the section.
        if (!Use)
            return new Typed(false, null, false, 30, null, null, string.Empty);

        if (!NumberText.TryInt(KeepText, out int keep))
        {
            problem = DriveName + ": keep a whole number of backups.";
            return null;
        }

        TimeOnly? at = null;
        // A blank or all-space time means the daily time and leaves At null.
        if (AtText.Trim().Length > 0)
        {
            // Accepts "22:00", "9:30", "2200" and "930"; anything else, such as "10pm", is refused
            // rather than guessed.
            if (!TimeOnly.TryParseExact(AtText.Trim(), TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out TimeOnly time))
            {
                problem = DriveName + " at: a time of day, 24-hour, like 22:00 - or blank for the daily time.";
                return null;
            }
            at = time;
        }

        // A blank days entry is passed through here too; what it yields for every day is left to
        // BackupDays.
        if (!BackupDays.TryParse(DaysText, out IReadOnlyList<DayOfWeek>? days, out string reason))
        {
            problem = DriveName + " days: " + reason;
            return null;
        }

        // The account goes with the token so the saved section names whom the token belongs to.
        return new Typed(true, _sealedToken, _reconnected, keep, at, days, Account);
    }

    /// <summary>The drive's section, checked and ready, with the connection it holds.</summary>
    internal sealed record Typed(bool Use, string? SealedToken, bool Reconnected, int Keep, TimeOnly? At,
                                 IReadOnlyList<DayOfWeek>? Days, string Account)
    {
        /// <summary>The drive's section for the settings to be written, keeping everything else about it.</summary>
        public BackupDestinationSettings? Apply(BackupDestinationSettings d, BackupDestinationSettings? stored)
        {
            if (!Use)
                return null;

            // A stored connection survives unless one was just made here, so loading a form whose
            // token is blank never wipes the drive's saved token; after a reconnect the new token
            // wins even if blank.
            string? sealedToken = !Reconnected && stored?.SealedToken is { Length: > 0 } kept ? kept : SealedToken;

            // Starts from d so fields of the section not edited in this form are carried over
            // unchanged.
            var result = d with
            {
                SealedToken = sealedToken,
                Keep = Keep,
                At = At,
                Days = Days,
                Account = Account,
            };

            return result;
        }
    }
}
