using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;

namespace JalmeTia.Data;

/// <summary>
/// Answers for what crossed between two registers - a whole-file copy the other way,
/// or two timelines that asked for the same one number — shown where the day is worked.
///
/// The decision is the admin's: nothing here picks a winner or rewrites a line on its
/// own. Whatever is recorded is recorded with whose name it is under.
/// </summary>
public sealed class ConflictDesk
{
    private readonly Func<IReadOnlyList<SyncConflict>> _find;
    private readonly IConflictDecisionRepository _decisions;
    private readonly ConflictEffects _effects;
    private readonly Func<long>? _version;
    private readonly Lock _gate = new();
    /// <summary>
    /// The open list is cached against the version value it was found under; with no version source
    /// nothing is cached.
    /// </summary>
    private (long Signature, IReadOnlyList<SyncConflict> Open)? _cached;

    public const string ChangedSinceShown = "That changed since this list showed it - on this register or the other - so nothing was decided. The list shows it as it is now: read it again and answer again.";

    public ConflictDesk(Func<IReadOnlyList<SyncConflict>> find, IConflictDecisionRepository decisions, ConflictEffects effects, Func<long>? version = null)
    {
        _find = find;
        _decisions = decisions;
        _effects = effects;
        _version = version;
    }

    /// <summary>Open ones only.</summary>
    public IReadOnlyList<SyncConflict> Open()
    {
        // While the version is unchanged, the list found last time still holds.
        var signature = _version?.Invoke();
        lock (_gate)
        {
            // Lists are found outside the lock, so two callers can both miss and both look; the
            // last one to finish sets the cache.
            if (signature is { } sign && _cached is (var at, var open) && at == sign)
            {
                return open;
            }
        }

        var after = SyncConflicts.Open(_find(), _decisions.All());
        if (signature is { } computed)
        {
            lock (_gate)
            {
                _cached = (computed, after);
            }
        }

        return after;
    }

    public IReadOnlyList<ConflictDecision> Decisions() => _decisions.All();

    /// <summary>Why the given item is held back by an open conflict, if it is.</summary>
    public string? HeldBecause(HoldKind kind, string id) => SyncConflicts.HeldBecause(Open(), kind, id);

    /// <summary>Whether an answer on the floor needs the admin's PIN typed just now.</summary>
    public bool RequiresProof => _decisions.RequiresProof;

    /// <summary>Records the answer to one open conflict by the label of the chosen answer.</summary>
    public ConflictDecision Decide(string key, string choice, string? note, PostedBy by, AdminApprovalSigner? approval = null)
        => Decide(key, choice, note, by, approval, null);

    /// <summary>Answers the conflict exactly as the person saw it: if the conflict or the
    /// chosen answer changed since it was shown, nothing is decided.</summary>
    public ConflictDecision Decide(SyncConflict shown, ConflictChoice choice, string? note, PostedBy by, AdminApprovalSigner? approval = null)
    {
        ArgumentNullException.ThrowIfNull(shown);
        ArgumentNullException.ThrowIfNull(choice);
        return Decide(shown.Key, choice.Label, note, by, approval, (shown, choice));
    }

    private ConflictDecision Decide(string key, string choice, string? note, PostedBy by, AdminApprovalSigner? approval, (SyncConflict Shown, ConflictChoice Chose)? shown)
    {
        ArgumentNullException.ThrowIfNull(by);
        // When the store demands proof, an answer without an approval is refused before anything
        // else is checked.
        if (approval is null && _decisions.RequiresProof)
        {
            throw new InvalidOperationException($"{by.Operator.Name}'s admin PIN was not typed just now, or their PIN was set before it had an approval key - and every register " +
                                                $"checks an admin's approval on an answer. Close the list and open it again (Settings > Registers, Alt-C); if it still fails, " +
                                                $"set {by.Operator.Name}'s PIN again first (Settings > Users).");
        }

        // The approval must belong to the same admin the answer is recorded under, compared by
        // exact id.
        if (approval is not null && !string.Equals(approval.AdminId, by.Operator.Id, StringComparison.Ordinal))
        {
            throw new ArgumentException("The approval is not the admin's the answer is recorded as.", nameof(approval));
        }

        // The conflict is looked up fresh rather than from the cache, so an answer given meanwhile
        // on another register is seen.
        var conflict = SyncConflicts.Open(_find(), _decisions.All()).FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.Ordinal))
                       ?? throw new InvalidOperationException("That has been decided already - here or on the other register - or is no longer there.");

        var writtenDown = conflict.Choices.FirstOrDefault(c => string.Equals(c.Label, choice, StringComparison.Ordinal))
                          ?? throw new ArgumentException("That is not one of its answers.", nameof(choice));

        // Only the overload that passes what was shown compares it: a changed weight, wording,
        // action or effect throws and clears the cache.
        if (shown is (var seen, var picked) && (conflict.Weight != seen.Weight || !string.Equals(conflict.Words, seen.Words, StringComparison.Ordinal) ||
                                                !string.Equals(writtenDown.Does, picked.Does, StringComparison.Ordinal) || !Equals(writtenDown.Effect, picked.Effect)))
        {
            Forget();
            throw new InvalidOperationException(ChangedSinceShown);
        }

        // A blank note is stored as no reason, and a note is stored trimmed.
        var reason = string.IsNullOrWhiteSpace(note) ? null : note.Trim();

        // Applied BEFORE the decision is recorded, so a refusal comes back out here,
        // under its own name.
        _effects.Apply(writtenDown.Effect, "Decided what crossed between the registers: " + conflict.Title + (reason is null ? "." : " - " + reason), by, conflict.AnswerKey);
        try
        {
            // If the effect throws, nothing is recorded. If recording fails after the effect, the
            // effect stays applied.
            return _decisions.Record(new ConflictDecision(
                    Guid.CreateVersion7(by.At), conflict.Kind, conflict.Subject, conflict.Weight, conflict.Title,
                    writtenDown.Label, reason, by),
                approval);
        }
        finally
        {
            // The cache is cleared whether or not recording succeeds, so the next list shows what
            // really happened.
            Forget();
        }
    }

    /// <summary>Forgets the list found last time, so the next one is found again.</summary>
    public void Forget()
    {
        lock (_gate)
        {
            _cached = null;
        }
    }

    /// <summary>The earlier decision that already covers this one: the same key at no
    /// lesser weight, for kinds that a decision settles.</summary>
    public static ConflictDecision? Covering(IEnumerable<ConflictDecision> held, ConflictDecision decision)
    {
        ArgumentNullException.ThrowIfNull(held);
        ArgumentNullException.ThrowIfNull(decision);
        // Kinds a decision does not settle are never covered, so they can be answered more than
        // once.
        return !SyncConflicts.SettledByDecision(decision.Kind)
            ? null
            : held.FirstOrDefault(d => string.Equals(d.Key, decision.Key, StringComparison.Ordinal) && d.Weight >= decision.Weight);
    }

    public static string AlreadyDecided(ConflictDecision earlier)
    {
        ArgumentNullException.ThrowIfNull(earlier);
        return "That was decided already: " + earlier.Describe();
    }
}
