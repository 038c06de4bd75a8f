using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Data.Backup;
using JalmeTia.ViewModels.Dialogs;

namespace JalmeTia.ViewModels.Sync;

public sealed partial class RestoreHoldViewModel
{
    /// <summary>The title of the dialogs of going on alone.</summary>
    public const string AloneTitle = "No other register (Alt-O)";

    /// <summary>
    /// Goes on with no other register: GALBERIX's site is asked which register numbers are in use (a backup that knows
    /// nothing of some of them is refused), then a warning, the last check number printed and the admin PIN, and this
    /// computer takes the next number itself and sells without catching up.
    /// </summary>
    private async Task AloneAsync()
    {
        if (_s.Restore is not { Hold: { } hold } restore || _trying || IsOutOfUse) return;

        int highest = 0;
        if (_s.ShopSite is { } site)
        {
            try
            {
                Facts = await site.ShopFactsAsync();
                FactsLines = Facts.Lines(_s.Clock.Now);
            }
            catch (BackupDestinationException failure)
            {
                Status = NoFactsNoNumber(failure.Message);
                return;
            }
            if (Facts.HighestNumber is < 0 or >= RegisterNumbering.HighestNumber)
            {
                Status = SiteNumbersNotRight(Facts.HighestNumber);
                return;
            }
            IReadOnlyList<ShopFactsRegister> strangers = Facts.Strangers(n => restore.Knows(n) || n == hold.NewNumber);
            if (strangers.Count > 0)
            {
                Status = AloneRefusedForStrangers(strangers, _s.Clock.Now);
                return;
            }
            highest = Facts.HighestNumber;
        }

        var warning = new ConfirmViewModel(AloneTitle,
            "Only for a shop with no other register, or one whose other register is gone for good: this computer takes the next "
            + "register number itself and sells at once, without copying anything newer from another register. Anything another "
            + "register sold after the backup never reaches it. Go on alone?", "Go on alone", true, "No");
        if (!await _s.Dialogs.ShowAsync(warning)) return;
        var check = new PromptViewModel(AloneTitle,
            "The number of the last check this shop printed, so no number is printed twice (blank: no checks are printed)",
            string.Empty, LastCheckProblem);
        if (!await _s.Dialogs.ShowAsync(check)) return;
        AuthorizationResult by = await _s.Authorization.RequireAsync(Permission.Registers, "Go on with no other register");
        if (!by.Granted || by.Operator is null) return;

        string said;
        try
        {
            said = restore.ProceedAlone(by.Operator, ParseCheck(check.Text), highest,
                _s.SiteEvents is { } events ? events.Enqueue : null, hold);
        }
        catch (Exception failure) when (failure is InvalidOperationException or IOException)
        {
            Status = failure.Message;
            Refresh();
            return;
        }
        _s.RecordSecurity(said + (by.AdminPinEntered ? " (admin PIN)" : string.Empty));
        Status = said;
        Refresh();
        if (restore.Hold is null) Released?.Invoke(this, EventArgs.Empty);
    }
}
