/*
 * Merges each register user's saved edits into one current record, keeping the name apart from the
 * sign-in fields. Resolve groups saves by user id and builds a Line per user, which works out
 * which earlier saves each save stands on and whether it changed the name or the sign-in. Merging
 * takes the latest heads that changed each field, settling sign-in heads by Rank. LastAdminHeld
 * may then restore a replaced admin sign-in when no user would otherwise merge to a named admin.
 * Conflicting heads become UserApart reports, and each standing gets a version id: either the last
 * save's entry id or a hash of the merge inputs.
 */
namespace JalmeTia.Core.Security;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using JalmeTia.Core.DealerAccounts;

/// <summary>Merges the saved edits of register users and reports where those edits disagree.</summary>
public static class UsersApart
{
    /// <summary>
    /// Every user's standing once the saves are merged, together with the conflicting name or sign-in edits
    /// and any last admin that was held in place.
    /// </summary>
    public static UsersStanding Resolve(IEnumerable<UserSave> saves)
    {
        ArgumentNullException.ThrowIfNull(saves);

        // A repeated EntryId keeps only its first save. Within a user, saves are sorted by Order,
        // and Line relies on this because a save can only stand on saves before it.
        var lines = saves
            .GroupBy(s => s.Record.Id, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new Line([.. g.DistinctBy(s => s.EntryId).OrderBy(s => s.Order)])).ToList();

        var held = LastAdminHeld(lines);
        var standings = new List<UserStanding>();
        var reaches = new List<UserApart>();
        foreach (var line in lines)
        {
            var now = line.Now;
            // Only the line chosen by LastAdminHeld gets a held index, and its sign-in fields then
            // come from that save rather than from the merged one.
            var from = held?.Line == line ? held : null;
            var record = Record(line, now, from?.From);
            // When there is a single frontier save it is always the last save, since nothing comes
            // after it. With nothing held, that save's entry id is reused and must parse as a
            // Guid. Otherwise the id is hashed, so the same merge inputs give the same version.
            var worked = line.Frontier.Count == 1 && from is null
                ? Guid.Parse(line.Saves[^1].EntryId)
                : VersionOf(line.Frontier.Select(i => line.Saves[i].EntryId), line.Saves[now.Name].EntryId,
                    line.Saves[from?.From ?? now.SignIn].EntryId, from is not null);

            // Worked marks standings whose version was derived rather than taken from a save.
            standings.Add(new UserStanding(record, line.Saves[^1].EntryId, [.. line.Frontier.Select(i => line.Saves[i].EntryId)], worked) { Worked = line.Frontier.Count != 1 || from is not null });

            if (now.NameOthers.Count > 0)
            {
                reaches.Add(new UserApart(line.UserId, UserApartField.Name, record, line.Side(now.Name),
                    [.. now.NameOthers.Select(line.Side)], line.Saves.Count, worked));
            }
            // A held admin replaces the sign-in report: the held save is reported against the
            // merged sign-in instead of listing the other sign-in heads.
            if (from is not null)
            {
                reaches.Add(new UserApart(line.UserId, UserApartField.LastAdmin, record,
                    line.Side(from.From), [line.Side(now.SignIn)], line.Saves.Count, worked));
            }
            else if (now.SignInOthers.Count > 0)
            {
                reaches.Add(new UserApart(line.UserId, UserApartField.SignIn, record, line.Side(now.SignIn),
                    [.. now.SignInOthers.Select(line.Side)], line.Saves.Count, worked));
            }
        }

        return new UsersStanding(standings, reaches);
    }

    /// <summary>
    /// The user's record merged from the listed saves and the saves under them,
    /// null when none of the listed saves belongs to the user.
    /// </summary>
    public static RegisterUser? MadeOn(IEnumerable<UserSave> saves, string userId, IReadOnlyList<string> madeOn)
    {
        ArgumentNullException.ThrowIfNull(saves);
        ArgumentNullException.ThrowIfNull(madeOn);
        // Unlike Resolve, no grouping is done here. A user id with no saves gives an empty line
        // and so a null result.
        var line = new Line([.. saves.Where(s => s.Record.Id == userId).DistinctBy(s => s.EntryId).OrderBy(s => s.Order)]);

        var among = new bool[line.Saves.Count];
        var wasMadeOn = false;
        for (var i = 0; i < line.Saves.Count; i++)
        {
            if (madeOn.Contains(line.Saves[i].EntryId, StringComparer.Ordinal))
            {
                wasMadeOn = among[i] = true;
                // Each Under row already covers all of a save's ancestors, so OR-ing one row per
                // listed save marks the whole history under it.
                for (var j = 0; j < i; j++) among[j] |= line.Under[i][j];
            }
        }

        // Merge only looks at the marked saves, so later edits outside the listed history are
        // ignored.
        return !wasMadeOn ? null : Record(line, line.Merge(among), null);
    }

    /// <summary>A user's sign-in rank: inactive users 0, active users with the default role 1, any other role 2.</summary>
    public static int Rank(RegisterUser user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // Lower ranks win concurrent sign-in heads in Merge, so a deactivation (rank 0) beats a
        // concurrent pin change by an active user.
        return !user.Active ? 0 : user.Role != default ? 2 : 1;
    }

    /// <summary>Whether two records are the same sign in: active, role, pin and approval (the name is not part of it).</summary>
    public static bool SameSignIn(RegisterUser a, RegisterUser b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        return a.Active == b.Active
               && a.Role == b.Role
               && string.Equals(a.Pin, b.Pin, StringComparison.Ordinal)
               && string.Equals(a.Approval, b.Approval, StringComparison.Ordinal);
    }

    /// <summary>
    /// Holds one user's saves in Order. Under[i][j] (j &lt; i) says save i stands on save j, and
    /// Now is the merge of every save.
    /// </summary>
    private sealed class Line
    {
        /// <summary>
        /// True where a save changed that field compared with the merge of what it stands on.
        /// </summary>
        private readonly bool[] _name;
        private readonly bool[] _signIn;
        /// <summary>
        /// Indices that a save's base merged to, or null when the save stands on nothing.
        /// </summary>
        private readonly int?[] _foundName;
        /// <summary>
        /// Marks saves whose MadeOn listed an entry id not seen earlier in the line.
        /// </summary>
        private readonly bool[] _unknown;

        public Line(List<UserSave> saves)
        {
            Saves = saves;
            UserId = saves.Count == 0 ? string.Empty : saves[0].Record.Id;
            var n = saves.Count;
            Under = new bool[n][];
            _name = new bool[n];
            _signIn = new bool[n];
            FoundSignIn = new int?[n];
            _foundName = new int?[n];
            _unknown = new bool[n];
            var byEntry = new Dictionary<string, int>(StringComparer.Ordinal);
            var byImminent = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            for (var i = 0; i < n; i++)
            {
                var under = new bool[n];
                // A carried proof names the source entry this save was copied from. Its id in D
                // format is matched against entry ids and against other saves carrying the same
                // source.
                var made = saves[i].Record.Proof is { Kind: "carried", Source: { } source } ? source.Id.ToString("D") : null;
                // An explicit MadeOn list takes precedence. An empty list leaves the save standing
                // on nothing, and ids not seen earlier are skipped but flagged.
                if (saves[i].MadeOn is { } listed)
                {
                    foreach (var id in listed)
                    {
                        if (byEntry.TryGetValue(id, out var j)) Inherit(j, ref under);
                        else _unknown[i] = true;
                    }
                }
                else if (made is not null && (byEntry.ContainsKey(made) || byImminent.ContainsKey(made)))
                {
                    // With no MadeOn, a carried save stands on its source entry if already seen,
                    // and on every earlier save that carried the same source.
                    if (byEntry.TryGetValue(made, out var target)) Inherit(target, ref under);
                    foreach (var carried in byImminent.GetValueOrDefault(made) ?? [])
                    {
                        Inherit(carried, ref under);
                    }
                }
                else
                {
                    // With neither, the save follows all earlier saves, so plain saves form a
                    // straight history in Order.
                    Array.Fill(under, true, 0, i);
                }

                if (made is not null)
                {
                    // This is recorded after the lookup, so a save never counts itself among its
                    // carried peers.
                    if (!byImminent.TryGetValue(made, out var sources)) byImminent[made] = sources = [];
                    sources.Add(i);
                }

                Under[i] = under;
                byEntry[saves[i].EntryId] = i;
                // A save that stands on nothing has no base to compare with, so it counts as
                // setting both the name and the sign-in.
                if (!under.Contains(true))
                {
                    _name[i] = _signIn[i] = true;
                    continue;
                }

                var merged = Merge(under);
                FoundSignIn[i] = merged.SignIn;
                _foundName[i] = merged.Name;
                // A change counts when the base had conflicting heads or the value differs from
                // the base's pick. A save that settles a conflict by repeating one side therefore
                // still counts.
                _name[i] = merged.NameOthers.Count > 0
                           || !string.Equals(saves[i].Record.Name, saves[merged.Name].Record.Name, StringComparison.Ordinal);
                _signIn[i] = merged.SignInOthers.Count > 0
                             || !SameSignIn(saves[i].Record, saves[merged.SignIn].Record);
            }

            var everySave = new bool[n];
            Array.Fill(everySave, true);
            Now = n == 0 ? new Merged(0, [], 0, []) : Merge(everySave);
            // Saves that no later save stands on. Example: if saves 1 and 2 both stand only on
            // save 0, the frontier is 1 and 2.
            Frontier = [.. Enumerable.Range(0, n).Where(i => !Enumerable.Range(i + 1, n - i - 1).Any(j => Under[j][i]))];
        }

        public string UserId { get; }
        public List<UserSave> Saves { get; }
        public bool[][] Under { get; }
        public int?[] FoundSignIn { get; }
        public Merged Now { get; }
        public List<int> Frontier { get; }

        public UserApartSide Side(int i)
        {
            var save = Saves[i];
            // The record the save was built on, taking the name from the base name head and the
            // sign-in from the base sign-in head. It is null for saves with no base.
            var found = FoundSignIn[i] is { } signIn && _foundName[i] is { } name ? Saves[signIn].Record with { Name = Saves[name].Record.Name, Proof = null } : null;
            return new UserApartSide(save, found) { StandsOnRefused = _unknown[i] };
        }

        /// <summary>
        /// The name comes from the latest name head. The sign-in comes from the head with the
        /// lowest Rank, with ties going to the later index. Each Others list keeps the latest index
        /// per differing value, newest first.
        /// </summary>
        public Merged Merge(bool[] among)
        {
            var nameSaves = Climb(_name);
            var name = nameSaves[^1];
            var signInSaves = Climb(_signIn);
            var signIn = signInSaves.OrderBy(i => UsersApart.Rank(Saves[i].Record)).ThenByDescending(i => i).First();
            return new Merged(
                name,
                [.. nameSaves.Where(i => !string.Equals(Saves[i].Record.Name, Saves[name].Record.Name, StringComparison.Ordinal))
                    .GroupBy(i => Saves[i].Record.Name, StringComparer.Ordinal).Select(g => g.Max())
                    .OrderDescending()],
                signIn,
                [.. signInSaves.Where(i => !UsersApart.SameSignIn(Saves[i].Record, Saves[signIn].Record)).GroupBy(i =>
                        {
                            var r = Saves[i].Record;
                            return (r.Active, r.Role, r.Pin, r.Approval);
                        })
                    .Select(g => g.Max())
                    .OrderDescending()]);

            List<int> Climb(bool[] changed)
            {
                var climb = new List<int>();
                for (var i = Saves.Count - 1; i >= 0; i--)
                {
                    // Walking down from the newest save, a changer becomes a head only if no head
                    // already taken stands on it, so overwritten changes drop out.
                    if (among[i] && changed[i] && !climb.Any(j => Under[j][i])) climb.Add(i);
                }

                // If no marked save changed the field, the earliest marked save supplies the
                // value. Every caller passes at least one marked save.
                if (climb.Count == 0) climb.Add(Array.IndexOf(among, true));
                climb.Reverse();
                return climb;
            }
        }

        private void Inherit(int j, ref bool[] under)
        {
            // Under[j] already covers j's own ancestors, so one pass copies the whole history
            // under j.
            under[j] = true;
            for (var i = 0; i < j; i++) under[i] |= Under[j][i];
        }
    }

    private sealed record Merged(int Name, IReadOnlyList<int> NameOthers, int SignIn, IReadOnlyList<int> SignInOthers);

    private sealed record Held(Line Line, int From);

    private static RegisterUser Record(Line line, Merged now, int? heldFrom) =>
        line.Saves[heldFrom ?? now.SignIn].Record with
        {
            Name = line.Saves[now.Name].Record.Name,
            Proof = null,
        };

    private static bool NamedAdmin(RegisterUser? u) => u is { Active: true, Role: UserRole.Admin, IsShared: false };

    private static Held? LastAdminHeld(List<Line> lines)
    {
        // If any user still merges to a named admin, nothing is held.
        if (lines.Any(l => NamedAdmin(l.Saves[l.Now.SignIn].Record)))
        {
            return null;
        }

        var candidates = new List<(Line Line, int Writer, bool Off)>();
        foreach (var line in lines.Where(l => l.UserId != "admin-shared"))
        {
            var at = line.Now.SignIn;
            // off is a competing sign-in head that kept the user a named admin. Failing that, the
            // writer is the base sign-in if it was a named admin that the winning save replaced.
            var off = line.Now.SignInOthers.Cast<int?>().FirstOrDefault(i => NamedAdmin(line.Saves[i!.Value].Record));
            var writer = off ?? (line.FoundSignIn[at] is { } found && NamedAdmin(line.Saves[found].Record) ? found : null);
            // Lines whose winning save has no explicit MadeOn list are skipped.
            if (writer is null || line.Saves[at].MadeOn is null)
            {
                continue;
            }

            candidates.Add((line, writer.Value, off is not null));
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        // Winning saves whose proof shows the user editing themselves as admin sort last. After
        // that, the most recent winning save is preferred.
        var held = candidates.OrderBy(c => c.Item1.Saves[c.Item1.Now.SignIn].Record.Proof is { Kind: "admin" } p && p.AdminId == c.Item1.UserId ? 1 : 0)
            .ThenByDescending(c => c.Item1.Saves[c.Item1.Now.SignIn].Order)
            .First();
        var register = held.Line.Saves[held.Line.Now.SignIn].Register;
        // The admin is held only if it lost to a concurrent head, or if another non-shared user
        // was ever a named admin while merging to a save from a different register.
        return held.Off || lines.Any(l => l != held.Line && l.UserId != "admin-shared" && l.Saves.Any(s => NamedAdmin(s.Record))
                                          && l.Saves[l.Now.SignIn].Register != register)
            ? new Held(held.Line, held.Writer)
            : null;
    }

    /// <summary>A version id hashed from the frontier saves, the chosen name and sign-in saves, and whether an admin was held.</summary>
    private static Guid VersionOf(IEnumerable<string> frontier, string name, string signIn, bool held)
    {
        // Example: frontier ids b and a, name id a, sign-in id b, nothing held gives the text
        // "a,b", newline, "a", newline, "b". Sorting makes the frontier order irrelevant.
        var text = $"{string.Join(",", frontier.Order(StringComparer.Ordinal))}\n{name}\n{signIn}" + (held ? "\nheld" : string.Empty);
        // The first 16 of the 32 SHA-256 bytes form the Guid.
        return new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(text)).AsSpan(..16));
    }
}
