/*
 * Keeps job claims as job.claimed entries in the SQLite log. TryClaim checks the key's form, then,
 * inside one write, looks for a claim on that key that still counts and appends a new claim only
 * if there is none. All lists every claim that counts, in log order. Counts judges each entry by
 * its station, its recorded time, the key's period and any revoked register keys.
 */
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using Microsoft.Data.Sqlite;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Register is stored, but ToClaim takes the register from the entry's order instead. StationName
/// is scrubbed on the way in.
/// </summary>
sealed record JobClaimPayload(
    Guid Id, string Key, int Register,
    string StationName, DateTimeOffset At)
{
    public static JobClaimPayload From(JobClaim claim) =>
        new(claim.Id, claim.Key, claim.Register,
            PayloadJson.Scrub(claim.StationName), claim.At);

    public JobClaim ToClaim(EntryOrder order) =>
        new JobClaim(Id, Key, order.Register,
            StationName, At) { Order = order };
}

public sealed class SqliteJobClaimRepository
    : IJobClaimRepository
{
    PosDatabase database;
    public SqliteJobClaimRepository(PosDatabase db)
    {
        database = db;
    }

    public IReadOnlyList<JobClaim> All()
    {
        // Now is read once, so every entry is judged against the same instant.
        DateTimeOffset now = database.Now;
        return database.Read(conn => All(conn, now));
    }

    IReadOnlyList<JobClaim> All(SqliteConnection conn, DateTimeOffset now)
    {
        // The register list is read once and shared by every Counts call.
        RegisterList registers = SqliteRegisterListRepository.Read(conn, null);
        List<JobClaim> claims = [];
        foreach (LogEntry entry in PosDatabase.ReadEntries(conn, null,
            "WHERE kind = $kind ORDER BY lamport, station, seq",
            ("$kind", "job.claimed")))
        {
            EntryOrder order = new(
                entry.Lamport, entry.Station, entry.Seq);
            JobClaimPayload? payload = PayloadCheck.ReadOrSkip<JobClaimPayload>(
                entry.Payload, "job.claimed", order);
            if (payload is null)
                continue;
            if (Counts(payload.Key, entry,
                database.Station, now, registers))
                claims.Add(payload.ToClaim(order));
        }
        return claims;
    }

    // This register's own claims always count. Another
    // register's claim counts if it is not too far ahead,
    // was made in the key's period, and was not signed by
    // a key revoked before the claim was made. A claim from
    // an unknown register counts.
    internal static bool Counts(string key, LogEntry entry,
        int thisRegister, DateTimeOffset now, RegisterList registers)
    {
        if (entry.Station == thisRegister)
            return true;
        DateTimeOffset claimed = entry.RecordedAt;
        // A claim recorded more than ClaimAheadAtMost past now, or dated outside the key's period,
        // is refused before keys are checked.
        if (claimed > now + EntryLimits.ClaimAheadAtMost
            || !JobClaims.MadeInPeriod(key,
                DateOnly.FromDateTime(claimed.DateTime)))
            return false;
        // With no register record there are no revoked keys to test, so the claim stands.
        if (registers.Find(entry.Station) is not { } register)
            return true;
        foreach (RegisterKey dead in register.Keys
            .Where(k => k.RevokedAt is not null))
        {
            // Only a signature by a key revoked before the claim's recorded time rejects it. A key
            // revoked later leaves the claim counting.
            if (claimed > dead.RevokedAt
                && entry.SignedBy(new RegisterIdentity(
                    entry.Station, dead.PublicKey)))
                return false;
        }
        return true;
    }

    public JobClaim? TryClaim(string key, string stationName,
        DateTimeOffset at)
    {
        string? problem = JobClaims.KeyProblem(key);
        if (problem is not null)
            throw new ArgumentException(problem, nameof(key));
        // The hold check and the append share one write context, so the check runs in the same
        // transaction the claim is written in.
        return database.Write(ctx =>
            ClaimIn(ctx, key, stationName, at));
    }

    internal static JobClaim? ClaimIn(
        PosDatabase.WriteContext ctx, string key, string stationName,
        DateTimeOffset at)
    {
        // Null means the key is already held and nothing was written.
        if (HeldIn(ctx, key))
            return null;
        return WriteClaimIn(ctx, key, stationName, at);
    }

    // The hold a claim sets.
    internal static bool HeldIn(
        PosDatabase.WriteContext ctx, string key)
    {
        RegisterList registers = SqliteRegisterListRepository.Read(
            ctx.Connection, ctx.Transaction);
        // SQL narrows the entries to the key. Counts then drops any that do not count, so they do
        // not hold it.
        return PosDatabase.ReadEntries(ctx.Connection, ctx.Transaction,
            "WHERE kind = $kind " +
            "AND json_extract(payload, '$.key') = $key",
            ("$kind", "job.claimed"),
            ("$key", key))
            .Any(e => Counts(key, e, ctx.Station, ctx.Now, registers));
    }

    internal static JobClaim WriteClaimIn(
        PosDatabase.WriteContext ctx, string key, string stationName,
        DateTimeOffset at)
    {
        JobClaim claim = new(Guid.CreateVersion7(), key,
            ctx.Station, stationName, at);
        LogEntry e = ctx.Append("job.claimed",
            PayloadJson.Write(JobClaimPayload.From(claim)));
        // The returned claim takes its Order from the appended entry, as All would build it.
        return claim with
        {
            Order = new EntryOrder(e.Lamport, e.Station, e.Seq),
        };
    }
}
