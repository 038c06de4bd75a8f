using JalmeTia.Core.Security;
using JalmeTia.Core.Site;

namespace JalmeTia.Data;

/// <summary>
/// A register's side of admitting another register - the screen that admits (a stock-taker's admins,
/// a stock-taking to join a device to) against the screens that simply get let in, without them
/// knowing this other register is there.
///
/// <para>
/// Asking, and finding out which still happen (<see cref="PairingService"/>) - this is the
/// <in>answering</in>: the readable list of what is asking, and the one thing that writes an answer
/// back, signed with the admin's password, with the register list's marker
/// (<see cref="AdmissionFile.Seal"/>).
/// </para>
///
/// <para>
/// An interface (not <see cref="AdmissionService"/> itself): that both names a databaseless build (no
/// admission at all: <see cref="NoPairingLink"/>) and lets a screen, or anything above, be tested
/// against a fake - which writing the file the way the real one does is not.
/// </para>
/// </summary>
public interface IPairingLink
{
    /// <summary>The requests still waiting to be answered, newest first</summary>
    IReadOnlyList<AdmissionRequest> Answering();

    /// <summary>Lets it in, or keeps it out - signed by the admin, with the register list's marker</summary>
    void Reply(AdmissionRequest to, Admission admission, Operator admin);

    /// <summary>
    /// The same, with the seal adding what plain typing could not: the number one of the administrator's
    /// own licensed devices reads off the <in>answering licence</in> (the operator typed it blind,
    /// before; <see cref="AdminApprovalSigner"/>). The ordinary implementations ignore the signer -
    /// only one that stands for the whole server path does anything with it.
    /// </summary>
    public void Reply(AdmissionRequest to, Admission admission, Operator admin, AdminApprovalSigner signer) => Reply(to, admission, admin);

    /// <summary>
    /// Lets it in, or keeps it out, with the answering licence that decides by the seal under the
    /// admin's licence rather than by a number (<see cref="PeerLicenceApproval"/>): <paramref name="proof"/>
    /// is that licence, verified the same way a request carries its own
    /// (<see cref="PeerLicenceApproval.TryReadAnsweringLicence"/>). In the building itself, where the
    /// operator never reads a number off a screen (the administrator's desktop only names a machine):
    /// the ordinary path's number-by-number check uses no site key, so where the records live as
    /// underscore files (a server, a join by record transfer, a stock-taking) no number would ever
    /// have got an answer through, and made-it-secure failed silently (DAY15 2026-10-22,
    /// PeerLicenceApproval).
    /// </summary>
    void ReplyBySite(AdmissionRequest to, Admission admission, SignedText proof) { }

    /// <summary>
    /// The administrator device's own licence behind a request already verified in the inbox - for an
    /// answer that is on the way a request is refused (an admin fallback there, only one on making-secure),
    /// so the refusal can drop the request where the admin sees it
    /// (<see cref="PeerLicenceApproval.TryReadCandidateLicence"/>); null when the device could not be identified
    /// (the ordinary path already dropped it then).
    /// </summary>
    SignedText? CandidateLicenceDocument(AdmissionRequest found) => null;

    /// <summary>
    /// The reason an answer this register would accept is refused (one of the admins has taken this
    /// place) - or null, when it would go through. What a screen offering admin's paths asks before
    /// putting up one it would then have to withdraw.
    /// </summary>
    string? CannotReply(Operator admin) => null;

    /// <summary>
    /// The same, once it knows which licence the signer will prove rather than which flag it thinks
    /// the operator holds - so the screen's own <in>answer</in> licence clears even where the operator
    /// as the screen reads them is not a device administrator (see the other overload's notes and
    /// <see cref="PairingService.CannotReply(Operator,AdminApprovalSigner)"/>).
    /// </summary>
    string? CannotReply(Operator admin, AdminApprovalSigner signer) => CannotReply(admin);

    /// <summary>
    /// An already-found request's answering licence, as far as it verifies - what the inbox's
    /// one-click sign-in needs that the admins page's own route to the scanner admission does not:
    /// the document itself, found while reading it again (<see cref="PairingService.CandidateLicenceDocument"/>),
    /// where the scanner path goes up to read it all over again. Null past the end of the stock: the
    /// site's register, or the request still unread.
    /// </summary>
    /// <remarks>
    /// An implementation that does not hold the register list cannot read past the stock, so refusing
    /// every <see cref="PeerLicenceUnderTrust.PastTheStock"/> candidate is all it can do - and the
    /// refusal below said no more than that the register's device administrators could not be set out
    /// and allowed to rely on each other, where the server itself would cover it once its copy stands
    /// (<see cref="RegisterListEntry"/>'s own ask: nothing of the list checked here).
    /// </remarks>
    PeerLicenceVerdict? CandidateLicence(AdmissionRequest found) => null;

    /// <summary>
    /// The requests this administrator device has found again in its own inbox and not yet collected -
    /// none, for an implementation that has no inbox.
    /// </summary>
    IReadOnlyList<UncollectedAdmission> Uncollected() => Array.Empty<UncollectedAdmission>();
}

/// <summary>
/// A register's side of admitting a device, with without (<see cref="PairingService"/>'s two ways of
/// built): unreadable, refusing. <in>Not Permission.None</in>: that would let it in.
/// </summary>
public sealed class NoPairingLink : IPairingLink
{
    /// <summary>
    /// This returns an empty array rather than null, so a screen can list and count the waiting
    /// requests with no null check. In this build it always shows nothing waiting.
    /// </summary>
    public IReadOnlyList<AdmissionRequest> Answering() => Array.Empty<AdmissionRequest>();

    /// <summary>
    /// This writes nothing and throws nothing. The interface's signer overload forwards here, so it
    /// is a no-op too. The remaining members use the interface defaults: ReplyBySite does nothing,
    /// CannotReply returns null, CandidateLicence and CandidateLicenceDocument return null, and
    /// Uncollected is empty.
    /// </summary>
    public void Reply(AdmissionRequest to, Admission admission, Operator admin) { }
}

/// <summary>
/// An administrator device's copy of a request it has found again in its own inbox: the request, and
/// the site's answer to it - what <see cref="IPairingLink.Uncollected"/> hands a screen that puts a
/// sign-in up one click wide, where it would otherwise read a scanner's code off the screen.
/// </summary>
/// <remarks>
/// Where the request itself ended: a device whose place is taken, or a request whose pairing code
/// does not say what it carried. A site that did not accept it is not answered here - whether that
/// is above this device, or only for now (see the use's own handling).
/// </remarks>
/// <param name="PairingCode">The request's code (<see cref="AdmissionRequest.PairingCode"/>) - what the screen shows where only the code or the description is.</param>
/// <param name="Since">When the request was made (or best read there) - the same for the screen: when a filing is how long a request may stand workable.</param>
public sealed record UncollectedAdmission(int Number, string Name, string? PairingCode, DateTimeOffset Since);

/// <summary>
/// An admin site's answer to the "highest public number in use" asking - <in>exactly one of three
/// things, because a bare number with no distinction between them is how a locked or unreachable
/// site came to be read as <c>0</c> and taken as the register's own numbering to accept on the
/// spot</in> (DAY15 2026-08-08): never asked (a single-register shop, a pre-2026_08_08 site, or a
/// board that currently has no site to ask), asked but no answer came back in time (the screen's
/// own enter-it-yourself path, not this pick's), or the answer itself.
/// </summary>
public readonly record struct SiteNumbers(bool Asked, int? Highest)
{
    /// <summary>Not asked at all - a screen handed this answer offers the register's own entry path.</summary>
    public static SiteNumbers NotAsked => default;

    /// <summary>Asked, but no answer came back - same screen path as not asked at all.</summary>
    public static SiteNumbers NotReached => new(true, null);

    /// <summary>Asked and answered: the highest public number in use there (0 for none held, -1 for unreadable).</summary>
    public static SiteNumbers Known(int highest) => new(true, highest);
}
