/*
 * Checks and saves booth list edits against the booth list it replaces. A dealer code counts as
 * known only if the dealer repository finds it. Save returns a problem text instead of throwing;
 * null means saved. After a save it logs each change between the two lists and each version it
 * overwrote, with who made it.
 */
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Security;

namespace JalmeTia.Data;

public sealed class BoothBook
{
    private readonly IBoothRepository _booths;
    private readonly IDealerRepository _dealers;
    private readonly ActivityLog? _log;

    public BoothBook(IBoothRepository booths, IDealerRepository dealers, ActivityLog? log = null)
    {
        _booths = booths;
        _dealers = dealers;
        _log = log;
    }

    public BoothList Current() => _booths.Current();

    public string? Problem(BoothList before, BoothList after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        // The list checks its dealer codes through this lookup.
        return after.ProblemFor(before, code => _dealers.Find(code) is not null);
    }

    public string? Save(BoothList before, BoothList after, AuthorizationResult? by)
    {
        var problem = Problem(before, after);
        if (problem is not null)
        {
            return problem;
        }

        IReadOnlyList<OverwrittenVersion> overwritten;
        try
        {
            overwritten = _booths.Save(before, after, ChangedBy.OfOrNull(by));
        }
        catch (ArgumentException error)
        {
            // Only ArgumentException is turned into a returned message; other errors still throw.
            return error.Message;
        }

        // For example "unknown", "Ana" or "Ana, admin PIN".
        var who = by is null ? "unknown" : by.AdminPinEntered ? by.Operator.Name + ", admin PIN" : by.Operator.Name;
        foreach (var change in BoothChanges.Between(before, after))
        {
            // With no log, the save still happens and nothing is written.
            _log?.Write("Booths", change + " - by " + who);
        }

        foreach (var version in overwritten)
        {
            _log?.Write("Booths", version.Describe() + " - by " + who);
        }

        return null;
    }
}
