/*
 * Holds an immutable pairing of the RuleOn flag with a read-only int-to-long Point map.
 */
namespace JalmeTia.Data.Sqlite;

public sealed record CarryContext(bool RuleOn, IReadOnlyDictionary<int, long> Point);
