using JalmeTia.Core.Security;
using JalmeTia.Data;

namespace JalmeTia.ViewModels.Settings;

public sealed partial class RegistersSectionViewModel
{
    /// <summary>Adds a register: on GT's site by the code the new computer shows, or on the network by its Join code and
    /// the admin PIN.</summary>
    async Task LetInAsync()
    {
        if (Locked) return;
        RegisterDesk desk = _s.RegisterDesk;
        var site = _s.SiteRegisters is { } adding
            ? new LetRegisterInViewModel.SiteAdding(adding, RequireAdminAsync, _s.RecordSecurity)
            : null;
        var dialog = new LetRegisterInViewModel(desk, ClockNow, _s.Licence.Held, site, LastInTouch);
        if (!await _s.Dialogs.ShowAsync(dialog)) return;
        // Added on GT's site: the new computer joins by itself, so nothing more is done here.
        if (dialog.AddedOnSite is not null)
        {
            Message = LetRegisterInViewModel.AddedOnSiteSaid;
            Refresh();
            return;
        }
        if (dialog.Found is not { } found) return;

        string subject = "the new register showing " + dialog.TypedCode;
        AuthorizationResult by = await RequireAdminAsync("Add " + subject);
        if (!by.Granted || by.Operator is null) { Message = "Nothing was added: the admin PIN was not given."; return; }
        try
        {
            Made(desk.LetIn(found with { Replaces = dialog.Replaces }, dialog.TypedCode, by.Operator), desk);
            _s.RecordSecurity(by.Operator.Name + " added " + subject + ": " + _lastSaid);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { Message = ex.Message; }
        Refresh();
    }

    /// <summary>Takes the highlighted register out of use for good, after a reason and the admin PIN: what it holds is
    /// fetched first where it can be reached, and the lock on the shop's private data is changed after.</summary>
    async Task RetireAsync()
    {
        if (Locked || SelectedRow is not { CanRetire: true } row) return;
        if (_s.Registers.Current().Find(row.Number) is not { } target) return;
        var dialog = new RetireRegisterViewModel(target, Holds(row.Number));
        if (!await _s.Dialogs.ShowAsync(dialog)) return;
        AuthorizationResult by = await RequireAdminAsync("Take " + target.Label + " out of use");
        if (!by.Granted || by.Operator is null) { Message = "Nothing was taken out of use: the admin PIN was not given."; return; }

        string reason = dialog.Reason.Trim();
        // Whatever the register still has is fetched first, off the screen's thread.
        bool? caughtUp = _s.FinalSync is { } pull ? await Task.Run(() => pull(row.Number)) : null;
        string fetched = caughtUp == true
            ? " Everything it had reached this register first."
            : " Not everything it had could be fetched: anything it sold that had not reached this register is lost.";
        try
        {
            RegisterDesk desk = _s.RegisterDesk;
            Made(desk.Retire(row.Number, reason, by.Operator) + fetched, desk);
            _s.RecordSecurity($"{target.Label} was taken out of use by {by.Operator.Name}: {reason}.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            Message = ex.Message;
            Refresh();
            return;
        }

        AdminApprovalSigner? approval = _s.Pins.TakeApproval(by.Operator.Id);
        bool owed = await RollAfterRetireAsync(target, target.Label + " taken out of use: " + reason, by.Operator, approval);
        // A signer kept for a roll still owed stays with the key roll desk.
        if (!owed) approval?.Dispose();
        Message += (owed
            ? " The lock on the shop's private data could not be changed yet; it is changed by itself as soon as it can be."
            : string.Empty) + " " + RetireRegisterViewModel.InSomeoneElsesHands;
        Refresh();
    }
}
