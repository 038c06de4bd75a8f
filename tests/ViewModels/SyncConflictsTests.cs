/*
 * Tests the admin's sync-conflict screen end to end. A scripted dialog host types the admin PIN at
 * the PIN prompt, then runs a test-supplied action on the conflict list, such as pressing the "D1"
 * key. Register builds a simulated register whose conflict desk reads its conflicts from a
 * delegate, so a test can change what that delegate returns while the dialog is open. The tests
 * check the decisions AskAsync returns against the desk's stored decisions and against the list's
 * rows and message.
 */
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.ViewModels;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Security;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.Tests.ViewModels;

public sealed class SyncConflictsTests
{
    private const string AdminPin = "4826";

    /// <summary>The screen's host: types the admin PIN at the prompt; on the list of what crossed, does what the test asks.</summary>
    private sealed class Counter(Func<SyncConflictsViewModel, Task> atList) : IDialogService
    {
        /// <summary>
        /// A dialog that closes without setting Result counts as declined, because a null Result
        /// becomes false.
        /// </summary>
        public async Task<bool> ShowAsync(DialogViewModel dialog)
        {
            if (dialog is PinEntryViewModel entry)
            {
                // The digits are typed one at a time and then accepted, the same way keypad entry
                // works.
                foreach (char digit in AdminPin) entry.Type(digit);
                entry.Accept();
            }
            else if (dialog is SyncConflictsViewModel list)
            {
                await atList(list);
            }

            return dialog.Result ?? false;
        }
    }

    /// <summary>Presses a key the screen offers, as the keyboard does.</summary>
    private static Task Press(DialogViewModel screen, string gesture) =>
        ((IAsyncRelayCommand)screen.Actions.First(a => a.Gesture == gesture).Command).ExecuteAsync(null);

    /// <summary>
    /// Builds a conflict over vendor code A12 in which registers 1 to `added` each added "Vendor
    /// r". For example, `added` 3 gives (1, "Vendor 1"), (2, "Vendor 2") and (3, "Vendor 3"), and
    /// the second test expects a Weight of 3 for that case.
    /// </summary>
    private static SyncConflict VendorCode(int added) =>
        SyncConflicts.VendorCode("A12", [.. Enumerable.Range(1, added).Select(r => (r, "Vendor " + r))], "Vendor 1");

    /// <summary>A register over the sample shop, its admin PIN set, with a desk over the conflicts <paramref name="found"/> gives.</summary>
    private static (RegisterServices Services, ConflictDesk Desk) Register(Counter counter, Func<IReadOnlyList<SyncConflict>> found)
    {
        RegisterServices bare = RegisterServices.Simulated(counter, pinIterations: 1000);
        // The admin PIN must be set before any prompt appears, so that the digits the Counter
        // types are accepted.
        bare.Pins.SetAdminPin(AdminPin);
        // The in-memory decision repository keeps Decisions() limited to what this test records.
        var desk = new ConflictDesk(found, new InMemoryConflictDecisionRepository(),
            new ConflictEffects(() => bare.StoredValueBook, () => bare.DealerBook, bare.ItemTypes, bare.StoredValue, bare.DealerAccounts));
        // The `with` expression replaces only Conflicts, so AskAsync works through this desk while
        // the test keeps a handle on it for its assertions.
        return (bare with { Conflicts = desk }, desk);
    }

    [Fact]
    public async Task A_conflict_shown_to_the_admin_is_decided_by_its_key_under_the_admins_name()
    {
        SyncConflictsViewModel? shown = null;
        var (services, desk) = Register(new Counter(async list =>
        {
            shown = list;
            await Press(list, "D1");
        }), () => [VendorCode(2)]);

        IReadOnlyList<ConflictDecision> decided = await SyncConflictsViewModel.AskAsync(services);

        ConflictDecision decision = Assert.Single(decided);
        Assert.Equal(("Checked - leave it as it is", "Admin"), (decision.Choice, decision.By.Operator.Name));
        Assert.Equal(decision, Assert.Single(desk.Decisions()));
        Assert.Empty(desk.Open());
        Assert.Empty(shown!.Rows);
        Assert.Equal("Decided: Vendor code A12 added on both registers", shown.Message);
    }

    [Fact]
    public async Task A_conflict_that_changed_since_it_was_shown_is_not_decided_and_is_shown_as_it_is_now()
    {
        SyncConflict now = VendorCode(2);
        SyncConflictsViewModel? shown = null;
        var (services, desk) = Register(new Counter(async list =>
        {
            shown = list;
            // A third register's vendor arrives while the admin reads the list.
            now = VendorCode(3);
            await Press(list, "D1");
        }), () => [now]);

        Assert.Empty(await SyncConflictsViewModel.AskAsync(services));

        Assert.Empty(desk.Decisions());
        Assert.Equal(ConflictDesk.ChangedSinceShown, shown!.Message);
        Assert.Equal(3, Assert.Single(shown.Rows).Conflict.Weight);
    }
}
