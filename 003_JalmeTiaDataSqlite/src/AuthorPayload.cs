using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;

/// Who authorised what an entry records.
internal static class AuthorPayload
{
    /// The operator behind a change, with card numbers, gift-card codes and tax
    /// ids taken out of the name.
    public static Operator? By(ChangedBy? by) => PayloadJson.Scrub(by?.Operator);

    /// Whether an administrator's PIN was entered for the change.
    public static bool Pin(ChangedBy? by) => by?.AdminPinEntered ?? false;
}
