using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// <see cref="IUserDisplayRepository"/> over <see cref="PosDatabase"/>, where every save is one
/// <c>user-display.saved</c> entry carrying the whole record (<see cref="UserDisplay"/>).
///
/// <para>Each user is their own stream, keyed
/// <c>user-display:&lt;userId&gt;</c> (<see cref="Projector.UserDisplayKey"/>), so the reader
/// takes the stream's single newest entry with no fold.</para>
/// </summary>
public sealed class SqliteUserDisplayRepository : IUserDisplayRepository
{
    private readonly PosDatabase _db;

    public SqliteUserDisplayRepository(PosDatabase db) => _db = db;

    public UserDisplay? For(string userId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        var key = Projector.UserDisplayKey(userId);
        var list = _db.HeadPayloads(key, false);
        // Returns the first head payload, or null when the user has never saved a display.
        return list is { Count: >= 1 } ? PayloadJson.Read<UserDisplay>(list[0]) : null;
    }

    public (UserDisplay? Display, Guid? Version) Loaded(string userId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        var key = Projector.UserDisplayKey(userId);
        // Heads can return more than the exact key, so the match on Key is required.
        var head = _db.Heads(key).FirstOrDefault(h => h.Key == key);
        return head is null ? (null, null) : (PayloadJson.Read<UserDisplay>(head.Payload), head.EntryId);
    }

    public void Save(UserDisplay display) => Write(display, false, null);

    public Guid Save(UserDisplay display, Guid? loaded) => Write(display, true, loaded);

    public Guid Save(UserDisplay display, Guid? loaded, UserDisplay shown) => Write(display, true, loaded, shown);

    /// <summary>
    /// Returns the head entry id, either the existing one on an identical replay or the new one.
    /// </summary>
    private Guid Write(UserDisplay display, bool check, Guid? loaded, UserDisplay? shown = null)
    {
        ArgumentNullException.ThrowIfNull(display);
        ArgumentException.ThrowIfNullOrWhiteSpace(display.UserId);
        return _db.Write(ctx =>
        {
            var key = Projector.UserDisplayKey(display.UserId);
            // The head is read inside the same write, so the check and the append see one state.
            var head = ctx.Heads(key).FirstOrDefault(h => h.Key == key);
            // Already true on disk — an exact replay re-appends NOTHING. And it is the one answer
            // that counts as success on a stale-write race: another terminal already holds the very
            // display this clerk wants, even when the caller has nothing for loaded-since to compare
            // against. Only a DIFFERENT head is what the guard is for.
            if (head is not null && PayloadJson.Read<UserDisplay>(head.Payload) == display)
                return head.EntryId;
            if (check)
            {
                // Same rule as the time clock: a new stream accepts only a null loaded, an
                // existing one only its current head id.
                var changed = head is null ? loaded is not null : loaded != head.EntryId;
                if (changed)
                    throw new UserDisplayChangedMeanwhileException();
            }

            // `shown` is THIS terminal's local display belief at save time, attached as the actor
            // on the GENESIS entry only; once a head exists nothing more is attached.
            var genesisActor = head is null && shown is not null
                ? PayloadJson.Write(shown with { UserId = display.UserId }) : null;
            ctx.AppendRecord("user-display.saved", PayloadJson.Write(display),
                genesisActor);
            // The head is read again after the append so the caller gets the id of the entry just
            // written, for use as loaded next time.
            return ctx.Heads(key).First(h => h.Key == key).EntryId;
        });
    }
}
