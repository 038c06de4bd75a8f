using System.Net.Mail;
using JalmeTia.Core;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.VendorPortal;

namespace JalmeTia.Data.Site;

/// <summary>
/// The register's own answer to a vendor's portal requests: the one place a vendor's change becomes
/// a real change on the dealer - through
/// <see cref="IDealerRepository.Change(Dealer, System.Guid?, ChangedBy?)"/>, so a change made meanwhile
/// is refused. Each decision is recorded, an accepted change with its old side.
/// </summary>
public sealed class VendorPortalDesk
{
    private readonly IVendorPortalStore _store;
    private readonly IDealerRepository _dealers;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<int> _register;
    private readonly ActivityLog? _log;
    private readonly Action? _kick;

    public VendorPortalDesk(IVendorPortalStore store, IDealerRepository dealers, Func<DateTimeOffset> now, Func<int> register, ActivityLog? log = null, Action? kick = null)
    {
        _store = store;
        _dealers = dealers;
        _now = now;
        _register = register;
        _log = log;
        _kick = kick;
    }

    /// <summary>The answer for a change that was answered already.</summary>
    public const string Answered = "That change was answered already.";

    /// <summary>The answer for a W-9 that was answered already.</summary>
    public const string W9Answered = "That W-9 was answered already.";

    /// <summary>The accept that could not go ahead: no admin PIN.</summary>
    public const string W9NeedsPin = "A W-9 needs the admin PIN: nothing was saved, and it still waits.";

    /// <summary>The portal's access to one vendor, or <see langword="null"/> (never invited, or removed).</summary>
    public VendorPortalAccess? AccessOf(Guid vendorId)
        => _store.Access().FirstOrDefault(a => a.VendorId == vendorId);

    /// <summary>Null when the address will do, the one word why it will not otherwise.</summary>
    public static string? EmailProblem(string? email)
    {
        // The address is checked trimmed, and Invite saves it trimmed, so the check and the stored
        // value agree.
        var trimmed = email?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            return "Type the address to send the invitation to.";
        }

        // The parsed address must equal the typed text, so a display name or anything the parser
        // drops is rejected; the dot rules out addresses with no domain part after the at sign.
        return trimmed.Length <= 254 && MailAddress.TryCreate(trimmed, out var address)
            && string.Equals(address.Address, trimmed, StringComparison.OrdinalIgnoreCase)
            && trimmed.Contains('.', StringComparison.Ordinal)
            ? null
            : "That does not look like an email address.";
    }

    /// <summary>Issue a key and hold the access (the admin PIN's approval is the caller's word).</summary>
    public VendorPortalAccess Invite(Dealer dealer, string email, string by, bool adminPinEntered)
    {
        ArgumentNullException.ThrowIfNull(dealer);
        // An unsaved dealer has an empty id, and access saved under it could never be matched to
        // the vendor.
        if (dealer.Id == Guid.Empty)
        {
            throw new ArgumentException("Save the vendor first.", nameof(dealer));
        }

        var problem = EmailProblem(email);
        if (problem is not null)
        {
            throw new ArgumentException(problem, nameof(email));
        }

        var now = _now();
        var access = new VendorPortalAccess(
            dealer.Id,
            dealer.Code,
            Enabled: true,
            Email: email.Trim(),
            InviteId: Guid.CreateVersion7(now),
            By: by,
            AdminPinEntered: adminPinEntered,
            Register: _register(),
            At: now);
        _store.SaveAccess(access);
        _log?.Write("Vendor portal", $"{dealer.Code} {access.Describe()} - by {by}");
        _kick?.Invoke();
        return access;
    }

    /// <summary>A fresh key: the old sign-in link stops working.</summary>
    public VendorPortalAccess ResetSignIn(Dealer dealer, string by, bool adminPinEntered)
    {
        ArgumentNullException.ThrowIfNull(dealer);
        var current = AccessOf(dealer.Id);
        // Reset only works on enabled access that has an email; the email is carried over, not
        // asked again.
        if (current is not { Enabled: true, Email: { } email })
        {
            throw new ArgumentException("The vendor has no portal access to reset.", nameof(dealer));
        }

        var now = _now();
        var access = new VendorPortalAccess(
            dealer.Id,
            dealer.Code,
            Enabled: true,
            Email: email,
            InviteId: Guid.CreateVersion7(now),
            By: by,
            AdminPinEntered: adminPinEntered,
            Register: _register(),
            At: now) { ResetSignIn = true };
        _store.SaveAccess(access);
        _log?.Write("Vendor portal", $"{dealer.Code} {access.Describe()} - by {by}");
        _kick?.Invoke();
        return access;
    }

    /// <summary>Take the portal away: the key stops working.</summary>
    public VendorPortalAccess Remove(Dealer dealer, string by, bool adminPinEntered)
    {
        ArgumentNullException.ThrowIfNull(dealer);
        var now = _now();
        // Removal keeps a record with no email and no key rather than deleting, so the removal
        // itself is saved and logged.
        var access = new VendorPortalAccess(
            dealer.Id,
            dealer.Code,
            Enabled: false,
            Email: null,
            InviteId: null,
            By: by,
            AdminPinEntered: adminPinEntered,
            Register: _register(),
            At: now);
        _store.SaveAccess(access);
        _log?.Write("Vendor portal", $"{dealer.Code} {access.Describe()} - by {by}");
        _kick?.Invoke();
        return access;
    }

    /// <summary>Apply the request to the vendor's card and record the decision. Returns null when done, otherwise
    /// the one line why not - <see cref="HeldRecordException"/>'s or <see cref="DealerChangedMeanwhileException"/>'s among them.</summary>
    public string? Accept(VendorChangeRequest request, string by, bool adminPinEntered, string? note = null, ChangedBy? author = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A request already decided is never applied twice; the store's own refusal in Record
        // covers a decision made in between.
        if (_store.Decisions().Any(d => d.RequestId == request.Id))
        {
            return Answered;
        }

        var loaded = _dealers.Loaded(request.VendorId);
        if (loaded is null)
        {
            return "That vendor is not on file on this register.";
        }

        var (dealer, rowStamp) = loaded.Value;

        try
        {
            // The row stamp makes the change fail if the dealer was changed since it was loaded,
            // instead of overwriting that change.
            _dealers.Change(request.ApplyTo(dealer), rowStamp, author);
        }
        catch (HeldRecordException stopped)
        {
            return stopped.Message;
        }
        catch (DealerChangedMeanwhileException changed)
        {
            // The desk's caller answers the request again rather than refreshing a screen, so the
            // message's advice is swapped.
            return changed.Message.Replace("Esc, then F5 again to see it as it is now.", "Answer it again.", StringComparison.Ordinal);
        }
        catch (ArgumentException invalid)
        {
            // The parameter suffix of the exception message is cut off, so only the sentence is
            // shown.
            return "That change cannot be saved as it is: " + invalid.Message.Split(" (Parameter")[0];
        }

        // The dealer as loaded is the before side, and the request applied to it again is the
        // applied side, so the record holds what was actually saved.
        return Record(request, dealer, accepted: true, applied: VendorDetails.Of(request.ApplyTo(dealer)), note, by, adminPinEntered, VendorDetails.Of(dealer));
    }

    /// <summary>Turn a request down: recorded, not applied.</summary>
    public string? Reject(VendorChangeRequest request, string by, bool adminPinEntered, string? note = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (_store.Decisions().Any(d => d.RequestId == request.Id))
        {
            return Answered;
        }

        // A rejection does not need the vendor on file; with no dealer the code recorded is "?".
        return Record(request, _dealers.ById(request.VendorId), accepted: false, applied: null, note, by, adminPinEntered);
    }

    /// <summary>Take one of the vendor's W-9s into the vendor's own Tax section - only once the admin PIN has been entered;
    /// without it: <see cref="W9NeedsPin"/>, nothing saved, the W-9 still waits. Returns null when done, otherwise
    /// the one line why not - <see cref="HeldRecordException"/>'s or <see cref="DealerChangedMeanwhileException"/>'s among them.</summary>
    public string? AcceptW9(VendorW9Received w9, string by, bool adminPinEntered, ChangedBy? author = null)
    {
        ArgumentNullException.ThrowIfNull(w9);
        // The PIN is checked first, so without it nothing is read, changed or recorded, and the
        // W-9 stays open.
        if (!adminPinEntered)
        {
            return W9NeedsPin;
        }

        if (_store.W9Decisions().Any(d => d.SubmissionId == w9.SubmissionId))
        {
            return W9Answered;
        }

        var loaded = _dealers.Loaded(w9.VendorId);
        if (loaded is null)
        {
            return "That vendor is not on file on this register.";
        }

        var (dealer, rowStamp) = loaded.Value;

        // The W-9's date is the business day of its submission in local time, not the day it is
        // accepted.
        var tax = w9.ApplyTo(dealer.Tax, BusinessDate.Of(w9.SubmittedAt.ToLocalTime()));
        try
        {
            _dealers.Change(dealer with { Tax = tax }, rowStamp, author);
        }
        catch (HeldRecordException stopped)
        {
            return stopped.Message;
        }
        catch (DealerChangedMeanwhileException changed)
        {
            return changed.Message.Replace("Esc, then F5 again to see it as it is now.", "Answer it again.", StringComparison.Ordinal);
        }
        catch (ArgumentException invalid)
        {
            return "That W-9 cannot be saved on the vendor as it is: " + invalid.Message.Split(" (Parameter")[0];
        }

        return RecordW9(w9, dealer, accepted: true, note: null, by, adminPinEntered);
    }

    /// <summary>Turn a W-9 down: recorded, not applied.</summary>
    public string? RejectW9(VendorW9Received w9, string by, bool adminPinEntered, string? note = null)
    {
        ArgumentNullException.ThrowIfNull(w9);
        // Turning a W-9 down needs no PIN and no vendor on file; the code falls back to the one
        // the W-9 carried.
        return _store.W9Decisions().Any(d => d.SubmissionId == w9.SubmissionId)
            ? W9Answered
            : RecordW9(w9, _dealers.ById(w9.VendorId), accepted: false, note, by, adminPinEntered);
    }

    private string? RecordW9(VendorW9Received w9, Dealer? dealer, bool accepted, string? note, string by, bool adminPinEntered)
    {
        // Notes are trimmed and cut to 500 characters; blank notes are stored as none.
        var cleanNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim()[..Math.Min(note.Trim().Length, 500)];
        try
        {
            // The store refuses a second decision for the same submission; by then the dealer
            // change has already been saved and stays.
            _store.DecideW9(new VendorW9Decision(
                w9.SubmissionId,
                w9.VendorId,
                dealer?.Code ?? w9.VendorCode,
                accepted,
                cleanNote,
                By: by,
                AdminPinEntered: adminPinEntered,
                Register: _register(),
                At: _now()));
        }
        catch (ArgumentException)
        {
            // Answered in the meantime: nothing is undone.
            return W9Answered;
        }

        _log?.Write("Vendor portal", $"{dealer?.Code ?? w9.VendorCode}'s W-9 from the vendor portal {(accepted ? "accepted: Tax section saved, tax ID " + w9.MaskedTaxId : "turned down")} - by {by}");
        // The kick runs only after a decision is saved, never when it was already answered.
        _kick?.Invoke();
        return null;
    }

    private string? Record(VendorChangeRequest request, Dealer? dealer, bool accepted, VendorDetails? applied, string? note, string by, bool adminPinEntered, VendorDetails? before = null)
    {
        var now = _now();
        // Same note rule as for W-9s: trimmed, at most 500 characters, blank as none.
        var cleanNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim()[..Math.Min(note.Trim().Length, 500)];
        try
        {
            _store.Decide(new VendorChangeDecision(
                request.Id,
                request.VendorId,
                dealer?.Code ?? "?",
                accepted,
                applied,
                cleanNote,
                By: by,
                AdminPinEntered: adminPinEntered,
                Register: _register(),
                At: now)
            {
                Before = before
            });
        }
        catch (ArgumentException)
        {
            // Answered in the meantime: nothing is undone.
            return Answered;
        }

        _log?.Write("Vendor portal", $"{dealer?.Code ?? "a vendor"}'s change ({request.Asked.Describe()}) {(accepted ? "accepted" : "turned down")} - by {by}");
        _kick?.Invoke();
        return null;
    }
}

/// <summary>One portal call's answer: the value, or what is wrong.</summary>
public sealed record VendorPortalCall<T>(bool Ok, T? Value, string Problem)
{
    public static VendorPortalCall<T> Done(T value) => new(Ok: true, Value: value, Problem: string.Empty);

    public static VendorPortalCall<T> Failed(string problem) => new(Ok: false, Value: default, Problem: problem);
}

/// <summary>The register's door to the vendor portal.</summary>
public interface IVendorPortalChannel
{
    Task<VendorPortalCall<PortalState>> StateAsync(CancellationToken cancellationToken);

    Task<VendorPortalCall<PortalSyncAnswer>> SyncAsync(PortalSyncBody body, CancellationToken cancellationToken);

    Task<VendorPortalCall<bool>> DocumentAsync(Guid vendorId, PortalDocument document, CancellationToken cancellationToken);

    /// <summary>The W-9s the portal holds (default: W-9s are not handled).</summary>
    Task<VendorPortalCall<PortalW9State>> W9StateAsync(CancellationToken cancellationToken)
        => Task.FromResult(VendorPortalCall<PortalW9State>.Failed("W-9s are not handled here."));

    /// <summary>One W-9's key (default: W-9s are not handled).</summary>
    Task<VendorPortalCall<bool>> W9KeyAsync(PortalW9Key key, CancellationToken cancellationToken)
        => Task.FromResult(VendorPortalCall<bool>.Failed("W-9s are not handled here."));

    /// <summary>Tells the portal a W-9 was received (default: W-9s are not handled).</summary>
    Task<VendorPortalCall<PortalW9AckAnswer>> W9AckAsync(PortalW9Ack ack, CancellationToken cancellationToken)
        => Task.FromResult(VendorPortalCall<PortalW9AckAnswer>.Failed("W-9s are not handled here."));
}
