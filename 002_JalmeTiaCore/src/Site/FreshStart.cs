namespace JalmeTia.Core.Site;

using JalmeTia.Core.Security;

/// <summary>
/// The request written down, ready to be sent. The answer arrives hours or
/// days later, and anything could happen in between, so the request itself
/// is kept: it is what a later look must be able to find the answer to.
/// </summary>
/// <param name="RequestId">Names the request, so the answer can be told from any other.</param>
/// <param name="SentTo">Where it was sent, where that is known; <see langword="null"/> otherwise.</param>
/// <param name="ExpiresAt">When the link sent with the request stops working.</param>
public sealed record FreshStartAsked(
    string RequestId,
    string? SentTo,
    DateTimeOffset ExpiresAt);

/// <summary>
/// The fresh start held across restarts: what was asked, when, and whether
/// someone has put a stop to the waiting.
/// </summary>
/// <param name="Asked">What was asked.</param>
/// <param name="AskedAt">When it was asked.</param>
/// <param name="Stopped">Whether someone has put a stop to the waiting.</param>
public sealed record FreshStartKept(
    FreshStartAsked Asked,
    DateTimeOffset AskedAt,
    bool Stopped)
{
    /// <summary>
    /// How long past the request's expiry the waiting is kept going before
    /// it counts as stopped.
    /// </summary>
    public static readonly TimeSpan PastFollowingAfter = TimeSpan.FromHours(1);

    /// <summary>For how long the link still works after it is sent.</summary>
    public static readonly TimeSpan LinkWorksFor = TimeSpan.FromMinutes(15);

    /// <summary>More than <see cref="PastFollowingAfter"/> past the request's expiry.</summary>
    public bool PastFollowing(DateTimeOffset now) =>
        now - Asked.ExpiresAt > PastFollowingAfter;

    /// <summary>
    /// No request id was kept, so no answer can be matched to the request.
    /// </summary>
    public bool AnswerLost => Asked.RequestId.Length == 0;

    /// <summary>A request with no id, expiring <see cref="LinkWorksFor"/> after <paramref name="at"/>.</summary>
    public static FreshStartAsked Unanswered(DateTimeOffset at) =>
        new(string.Empty, null, at + LinkWorksFor);
}

/// <summary>
/// Where the fresh start stands: its status, the reason given, and what was
/// done once it was granted.
/// </summary>
public sealed record FreshStartState(
    FreshStartStatus Status,
    string? Reason,
    StartedFresh? Done)
{
    /// <summary>What it means, without the walking around it.</summary>
    public FreshStartStanding Standing => Status switch
    {
        FreshStartStatus.Pending => FreshStartStanding.Waiting,
        FreshStartStatus.Done => FreshStartStanding.Confirmed,
        FreshStartStatus.Refused or FreshStartStatus.Expired or FreshStartStatus.Superseded
            or FreshStartStatus.Cancelled or FreshStartStatus.Failed => FreshStartStanding.OverUnchanged,
        _ => FreshStartStanding.NotKnown,
    };

    /// <summary>
    /// What was retired, once the fresh start is done (an empty record when
    /// nothing was kept); <see langword="null"/> while it is not done.
    /// </summary>
    public StartedFresh? Retired =>
        Status is FreshStartStatus.Done
            ? Done ?? new StartedFresh([], false)
            : null;
}

/// <summary>
/// A text, with a signature that the store checks before acting on it,
/// made with the register's own key.
/// </summary>
public sealed record SignedText(string Text, string Signature);

/// <summary>Writing the fresh-start documents down.</summary>
public static class LicenceDocuments
{
    /// <summary>A time, as a licence and an issue date are written.</summary>
    public static string Time(DateTimeOffset at) => LicenceFormat.Time(at);

    /// <summary>Someone's licence, running for the licence length from its issue.</summary>
    public static Licence Licence(
        string keyId, string customer, string register, int seat, int station,
        DateTimeOffset issued, string nonce) => new(
            keyId, customer, register, seat, station,
            LicenceFormat.Time(LicenceFormat.ParseTime(LicenceFormat.Time(issued))),
            LicenceFormat.Time(
                LicenceFormat.ParseTime(LicenceFormat.Time(issued)) + Core.Site.Licence.Length),
            nonce);

    /// <summary>
    /// A trial licence, for use up to <paramref name="ends"/>, with
    /// <see cref="Licence.Trial"/> set.
    /// </summary>
    public static Licence TrialLicence(
        string keyId, string customer, string register, int seat, int station,
        DateTimeOffset issued, DateTimeOffset ends, string nonce) =>
        new(keyId, customer, register, seat, station,
            LicenceFormat.Time(LicenceFormat.ParseTime(LicenceFormat.Time(issued))),
            LicenceFormat.Time(ends), nonce) { Trial = true };

    /// <summary>
    /// The seat list for a licence. Holders are written in fingerprint order
    /// (ordinal), so the same holders always give the same words.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="holders"/> is <see langword="null"/>.
    /// </exception>
    public static SeatList Seats(
        string keyId, string customer, DateTimeOffset issued, int seats,
        IEnumerable<SeatHolder> holders)
    {
        // A null holders list is turned away here, before OrderBy would throw from deeper inside
        // the sort.
        ArgumentNullException.ThrowIfNull(holders);
        // The issue time goes through the same writer as the licence times. Holders are sorted
        // ordinally by fingerprint, so the same set of holders given in any order gives the same
        // canonical text and the same signature.
        return new SeatList(keyId, customer, LicenceFormat.Time(issued), seats,
            [.. holders.OrderBy(h => h.Fingerprint, StringComparer.Ordinal)]);
    }

    /// <summary>Signed, with the register's own key.</summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="key"/> or <paramref name="text"/> is <see langword="null"/>.
    /// </exception>
    public static SignedText Sign(IRegisterSigner key, string purpose, string text)
    {
        // The key is checked here, so a null key is refused before any signing starts.
        ArgumentNullException.ThrowIfNull(key);
        // The text is checked here, because a null text would otherwise reach the signature as
        // null.
        ArgumentNullException.ThrowIfNull(text);
        // The purpose goes into the signature along with the text, so a signature made for one
        // purpose does not verify for another.
        return new(text, RegisterSignatures.Sign(key, purpose, text));
    }

    /// <summary>A licence, signed.</summary>
    public static SignedText Sign(IRegisterSigner key, Licence licence)
    {
        // A null licence is refused here, before Canonical is called on it.
        ArgumentNullException.ThrowIfNull(licence);
        // "site-licence" ties this signature to licences: the same text signed for seats would
        // carry a different purpose.
        return Sign(key, "site-licence", licence.Canonical());
    }

    /// <summary>A seat list, signed.</summary>
    public static SignedText Sign(IRegisterSigner key, SeatList seats)
    {
        // A null seat list is refused here, before Canonical is called on it.
        ArgumentNullException.ThrowIfNull(seats);
        // "site-seats" keeps a seat-list signature from passing as a licence signature.
        return Sign(key, "site-seats", seats.Canonical());
    }
}
