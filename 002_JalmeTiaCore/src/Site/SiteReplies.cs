namespace JalmeTia.Core.Site;

/// <summary>
/// How a licence check-in with the site ended.
/// </summary>
public enum LicenceCheckInKind
{
    /// <summary>This register is one of the seats on its licence, and the licence runs. Carries a reply.</summary>
    Licensed,

    /// <summary>The licence runs but its seats are all taken by the rest — a refusal, so no reply to look at.</summary>
    OverSeats,

    /// <summary>The key is withdrawn.</summary>
    Revoked,

    /// <summary>The site has no such licence key.</summary>
    UnknownKey,

    /// <summary>This register's clock is set too far from the site's own.</summary>
    ClockSkew,

    /// <summary>
    /// Unavailable means the site was reached but could not answer.
    /// </summary>
    Unavailable,

    /// <summary>
    /// NotReached means the site could not be reached, so nothing about the licence was learned.
    /// </summary>
    NotReached,

    /// <summary>The request was refused before any questions about the licence or any seats.</summary>
    Refused
}

/// <summary>What a request to activate a register is for.</summary>
public enum ActivationKind
{
    /// <summary>
    /// The three kinds: start a new shop, add a register to one, or replace an existing register.
    /// </summary>
    NewShop,
    AddRegister,
    ReplaceRegister
}

/// <summary>
/// Where an activation request stands.
/// </summary>
public enum ActivationState
{
    /// <summary>Question asked; the page on the site is waiting on the shop owner.</summary>
    Waiting,

    /// <summary>
    /// Approved means the owner accepted the request.
    /// </summary>
    Approved,

    /// <summary>The owner turned it down, or withdrew it while it waited.</summary>
    Refused,

    /// <summary>Every seat on the licence is taken by a working cash register.</summary>
    NoSeat,

    /// <summary>The request named an email address, and someone has to click the link in it before it can be put to the owner.</summary>
    EmailUnconfirmed,

    /// <summary>Nobody answered within the window — asking again is safe.</summary>
    Expired,

    /// <summary>No reply came back — a switched-off router, a filter, a slow line. Nothing was decided either way.</summary>
    NoAnswer,

    /// <summary>The site was reached and refused for another reason.</summary>
    Failed,

    /// <summary>
    /// WrongKind means the request was of the wrong activation kind.
    /// </summary>
    WrongKind
}

/// <summary>Where a request to start the shop's data over stands, as the register sees it.</summary>
public enum FreshStartStanding
{
    /// <summary>
    /// NotKnown means the register cannot tell how the request ended, and OverUnchanged means it is
    /// over with the data left as it was.
    /// </summary>
    Waiting,
    Confirmed,
    OverUnchanged,
    NotKnown
}

/// <summary>Where a request to start the shop's data over stands, as the site says.</summary>
public enum FreshStartStatus
{
    /// <summary>
    /// These are the site's own words; the register reduces them to FreshStartStanding.
    /// </summary>
    Pending,
    Done,
    Refused,
    Expired,
    Superseded,
    Cancelled,
    Failed,
    Gone,
    Unknown
}

/// <summary>How taking on a new licence signing key ended.</summary>
public enum LicenceKeyRollOutcome
{
    /// <summary>
    /// Adopted takes the new key. NotNewer rejects a key no newer than the one held, and Unretires
    /// rejects a key that would bring a retired one back.
    /// </summary>
    Adopted,
    NotNewer,
    Malformed,
    BadSignature,
    Conflict,
    Unretires,
    /// <summary>The statement is the one already held: nothing changes.</summary>
    Unchanged
}

/// <summary>Whether the register may sell under its licence.</summary>
public enum LicenceStanding
{
    /// <summary>
    /// Only Selling lets the register take sales.
    /// </summary>
    Selling,
    NoLicence,
    RanOut,
    NoSeat
}

/// <summary>Why a PIN reset notice was not accepted.</summary>
public enum PinResetProblem
{
    /// <summary>
    /// None means the notice was accepted.
    /// </summary>
    None,
    Missing,
    Malformed,
    UnknownKey,
    RetiredKey,

    /// <summary>A notice signed by a key nothing here trusts — or by nobody.</summary>
    BadSignature,
    /// <summary>
    /// A notice for another customer.
    /// </summary>
    OtherCustomer,

    /// <summary>A notice for a different cash register.</summary>
    OtherRegister,
    /// <summary>
    /// The notice does not answer this register's request.
    /// </summary>
    WrongNonce,

    /// <summary>A notice typed in before the hour it opens, or the register's clock is wrong.</summary>
    NotYet,

    /// <summary>A notice that has closed.</summary>
    Expired,

    /// <summary>A notice this cash register already used.</summary>
    Used,

    /// <summary>The PIN changed outside the program after this notice was used — the click is refused without writing.</summary>
    WrittenOutsideIt
}

/// <summary>How letting go of a pairing code ended.</summary>
public enum PairingRelease
{
    /// <summary>It is let go.</summary>
    Released,

    /// <summary>The site said no.</summary>
    Refused,

    /// <summary>Nothing got through.</summary>
    NoAnswer,

    /// <summary>The page is not one this build knows.</summary>
    OutOfUse
}

/// <summary>Why the site could not be reached.</summary>
public enum SiteFailureKind
{
    /// <summary>
    /// These reasons come from trying to connect; ClockOut means the clocks were too far apart to
    /// connect.
    /// </summary>
    NoInternet,
    NameNotFound,
    NoConnection,
    TimedOut,
    NotSecure,
    Firewall,
    ServerTrouble,
    ClockOut
}

/// <summary>How one request to the site ended.</summary>
public enum SiteOutcome
{
    /// <summary>
    /// Only Answered means a reply arrived; the others are separate ways of getting none.
    /// </summary>
    Answered,
    Offline,
    TimedOut,
    Challenged,
    Held
}

/// <summary>Why the site refused a request.</summary>
public enum SiteRefusal
{
    /// <summary>
    /// None means the site did not refuse.
    /// </summary>
    None,
    UnknownKey,
    ClockSkew,
    RevokedKey,
    Unsigned,
    Request,
    Throttled
}

/// <summary>Why the program opens only for viewing.</summary>
public enum ViewerReason
{
    /// <summary>
    /// Each reason keeps the program open for viewing only.
    /// </summary>
    Removed,
    LicenceRanOut,
    NoSeat,
    NoLicence,
    VersionBehind
}
