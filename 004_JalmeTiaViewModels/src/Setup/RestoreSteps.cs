using JalmeTia.Data.Sqlite;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Setup;

/// <summary>
/// What the restore steps are handed: the dialogs to show them in, the database's path,
/// the backup sources to restore from, a callback taking a text, and whether a roll-back
/// is offered.
/// </summary>
public sealed record RestoreSteps(
    IDialogService Dialogs,
    string DatabasePath,
    IReadOnlyList<IBackupSource> Sources,
    Action<string> Record,
    bool RollBackOffered = true)
{
    /// <summary>
    /// Optional; null when no branding is set for the choice of where to restore.
    /// </summary>
    public DialogBranding? WhereBranding { get; init; }

    /// <summary>
    /// Takes a text and may return null when it has no branding for it.
    /// </summary>
    public Func<string, DialogBranding?>? ChooseBranding { get; init; }
}
