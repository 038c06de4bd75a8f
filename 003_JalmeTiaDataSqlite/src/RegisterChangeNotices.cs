using System.Globalization;
using System.Text.Json;
using System.Threading;
using Microsoft.Data.Sqlite;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Tells the admin, once per change, about register changes that were written but not
/// taken as the current record. A second use of the same approval is not told. What
/// was already told is kept in a local setting on this register.
/// </summary>
public sealed class RegisterChangeNotices(PosDatabase db,
    Action<string> record)
{
    private readonly PosDatabase _db = db;
    private readonly Action<string> _record = record;

    /// <summary>Every register change not taken as the current record, as its entry id
    /// and a line saying why.</summary>
    public IReadOnlyList<(string Register, string Text)> NotTaken() =>
        _db.Read(conn =>
        {
            // Zero is used when no schema count is known for register records.
            var schemas = _db.Reader.Schemas
                .GetValueOrDefault("register.saved", 0);
            var (_, held) = Projector.CountRegisters(conn, null, schemas);
            var notes = new List<(string, string)>();
            notes.AddRange(held
                .Where(n => n.Item2 != Projector.NotCounted.ApprovalUsed)
                .Select(n => (n.Item1.Id,
                    n.Item1.Record.Proof?.Kind == "site-instruction"
                        ? DescribeInstruction(n.Item1.Record, n.Item1.Writer, n.Item1.Seq, n.Item2)
                        : Describe(n.Item1.Record, n.Item1.Writer, n.Item1.Seq,
                            n.Item2 == Projector.NotCounted.UnboundAfterStart))));
            return notes;
        });

    /// <summary>Tells every change not taken that was not told before, records that it
    /// was told, and returns how many were told.</summary>
    public int Notice()
    {
        // The gate keeps two notices on this register from reading the same told list and telling
        // a change twice.
        using var _ = _gate.EnterScope();
        var noted = NotTaken();
        if (noted.Count == 0) return 0;
        // The told list is a comma-separated set of entry ids; a missing setting counts as nothing
        // told.
        var done = (_db.LocalSetting(Setting) ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.Ordinal);
        var shown = 0;
        foreach (var (entry, text) in noted)
        {
            // Add returns false for an id already told, which is what makes each change told once.
            if (!done.Add(entry)) continue;
            _record(text);
            shown++;
        }
        // The list is saved sorted so the setting reads the same whatever order the changes came
        // in.
        _db.SaveLocalSetting(Setting, string.Join(',', done.Order(StringComparer.Ordinal)));
        return shown;
    }

    /// <summary>The line for a retirement carrying a site instruction that was not
    /// taken: which instruction, where it was written and why it was not taken.</summary>
    internal static string DescribeInstruction(RegisterRecord change, int writer, long seq,
        Projector.NotCounted why)
    {
        ArgumentNullException.ThrowIfNull(change);
        var of = SiteInstruction.Parse(change.Proof?.Site?.Text) is { } instruction
            ? $"instruction {instruction.Sequence.ToString(CultureInfo.InvariantCulture)}"
            : "an instruction";
        var cause = why switch
        {
            Projector.NotCounted.InstructionUsed =>
                "another record carrying that instruction came first",
            Projector.NotCounted.InstructionDoesMore =>
                "it does more than retire the register the instruction names, so nothing it changed counts here",
            _ => "the record GALBERIX signed it to supersede does not come before it here",
        };
        // When the instruction does more than retire the register nothing counts, so the line does
        // not claim the retirement still counts.
        var still = why == Projector.NotCounted.InstructionDoesMore
            ? string.Empty
            : " The retirement still counts here.";
        return string.Create(CultureInfo.InvariantCulture,
            $"A retirement of Register {change.Station} on GALBERIX's site's {of} (written on "
            + $"Register {writer}, #{seq}) was not taken as the current record: {cause}.{still}"
            + $" A record like this from a register other than the main register, or written below what it supersedes, means that register's program is broken or was tampered with - call GALBERIX.");
    }

    /// <param name="olderProgram">True when the change was approved on an older program
    /// after this register number's changes began naming the record they replace.</param>
    /// <returns>The line for a register change that was not taken.</returns>
    internal static string Describe(RegisterRecord change, int writer, long seq,
        bool olderProgram)
    {
        ArgumentNullException.ThrowIfNull(change);
        var who = change.Proof?.AdminName ?? change.Proof?.AdminId ?? "an admin";
        var cause = olderProgram
            ? "it was approved on an older program, after this register number's changes began naming the record they replace"
            : "its predecessor is not known here";
        // A change that retires nothing and revokes no key has nothing left that counts here.
        var effect = !change.IsRetired && !change.Keys.Any(k => k.Revoked)
            ? "Nothing it changed counts here."
            : "What it retires or revokes still counts here; anything else it changed does not.";
        return string.Create(CultureInfo.InvariantCulture,
            $"A change to Register {change.Station} from {who} (written on Register {writer}, "
            + $"#{seq}) was not taken as the current record: {cause}. {effect} If the change is still wanted, an admin makes it again on a register on this version.");
    }

    private readonly Lock _gate = new();

    /// <summary>The local setting listing the changes already told on this
    /// register.</summary>
    public const string Setting = "register-changes-not-taken-noted";
}
