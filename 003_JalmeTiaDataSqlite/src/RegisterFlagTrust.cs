using System;
using System.Globalization;
using System.Linq;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using JalmeTia.Data;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// How signed restore flags are signed and judged, which is a decision about
/// <em>registers</em> and so belongs here rather than in the sync engine. A flag is signed by
/// the register that made it and by the admin who typed their PIN. Whether a flag is acceptable
/// reads two things of the reader: whether the signer is one of <em>its</em> registers and has
/// the key right now, and whether the admin named in it is an active admin <em>here</em>.
/// </summary>
public sealed class RegisterFlagTrust : IRestoreFlagSigner, IRestoreFlagVerifier
{
    private readonly PosDatabase db;
    private readonly Func<string, AdminApprovalSigner?>? approvals;

    /// <summary>
    /// <paramref name="approvals"/> opens the admin's own approval key by PIN, and only for a
    /// flag being made: a rolling-back register still holds the flag's admin. The sync wiring
    /// supplies it; verifying needs no PIN and so no such callback.
    /// </summary>
    public RegisterFlagTrust(PosDatabase db, Func<string, AdminApprovalSigner?>? approvals = null)
    {
        this.db = db;
        this.approvals = approvals;
    }

    public SignedRestoreFlag Sign(RestoreFlag flag, Operator admin)
    {
        ArgumentNullException.ThrowIfNull(flag);
        ArgumentNullException.ThrowIfNull(admin);

        RegisterIdentity me = db.Identity;
        // The flag must name this register's station and its current public key, or other
        // registers would compare it against a different key and refuse it.
        if (flag.IssuedBy != me.Station || !StringComparer.Ordinal.Equals(flag.IssuerKey, me.PublicKey))
            throw new InvalidOperationException("A register signs only a restore flag of its own, naming its own key.");

        // The callback yields null when no PIN was typed for this admin, so a flag is never made
        // without an admin's approval signature.
        AdminApprovalSigner? approval = approvals?.Invoke(admin.Id);
        if (approval is null)
            throw new InvalidOperationException(
                $"{admin.Name}'s admin PIN was not typed just now, or their PIN was set before approval keys existed. "
                + "Type the admin PIN again; if it still fails, set that admin's PIN again first.");

        // The approval signer is disposed once both signatures are made, so the opened admin key
        // lives only for this call.
        using (approval)
        {
            // Both signatures cover this same content, so altering any field breaks both.
            string content = flag.SignedContent();
            return new(flag,
                RegisterSignatures.Sign(db.Signer, "restore", content),
                approval.Sign("restore-approval", content));
        }
    }

    /// <inheritdoc cref="IRestoreFlagVerifier.Refusal"/>
    public string? Refusal(SignedRestoreFlag flag, Func<string, bool> activeAdmin)
    {
        ArgumentNullException.ThrowIfNull(flag);
        ArgumentNullException.ThrowIfNull(activeAdmin);

        RestoreFlag stated = flag.Flag;
        RegisterList registers = db.Registers();
        string who = RegisterRecord.DefaultName(stated.IssuedBy);

        // With an empty list nothing can be judged, so the flag is refused instead of being let
        // through by default.
        if (registers.IsEmpty)
            return "this register has no register list yet, so it cannot tell whether the flag came from one of the shop's registers.";
        if (registers.Find(stated.IssuedBy) is not { } listed)
            return $"{who} is not on this register's list of the shop's registers.";
        if (listed.IsRetired)
            return $"{who} was taken out of use: nothing it signs counts.";
        // A missing or malformed key is refused before lookup, so the later key comparisons and
        // the non-null key passed to Verify rely on this check.
        if (string.IsNullOrEmpty(stated.IssuerKey) || new RegisterIdentity(stated.IssuedBy, stated.IssuerKey).Problem() is not null)
            return $"the flag names no register key for {who}.";
        RegisterRecord record = registers.Find(stated.IssuedBy);
        RegisterKey? current = record.Current;
        // Only the register's current key counts; a key found among its older ones means it was
        // revoked, which gets its own message.
        if (current is null || !StringComparer.Ordinal.Equals(current.PublicKey, stated.IssuerKey))
        {
            return record.Keys.Any(k => StringComparer.Ordinal.Equals(k.PublicKey, stated.IssuerKey))
                ? $"the flag is signed with a key of {who}'s that was revoked: nothing signed with it after that counts."
                : $"the flag is signed with a key that was never admitted for {who}.";
        }

        string content = stated.SignedContent();
        // The signature is checked only after the key is known to be current, so a valid signature
        // by a revoked key is still refused.
        if (!RegisterSignatures.Verify(new(stated.IssuedBy, stated.IssuerKey!), "restore", content, flag.RegisterSignature))
            return $"the flag does not carry {who}'s signature over what it says: it was altered, or not made there.";

        // The admin is judged by this register's own list, not by anything the flag says about
        // them.
        if (!activeAdmin(stated.AdminId))
            return $"{stated.AdminName} is not an active admin on this register.";

        string? approvalKey = new SqliteUserRepository(db).All().FirstOrDefault(u => u.Id == stated.AdminId)?.Approval;
        // A user with no approval key cannot have signed approvals, so the flag is refused with a
        // message on how to give them one.
        if (approvalKey is null)
            return $"{stated.AdminName}'s record here has no approval key (their PIN was set before approval keys existed): set their PIN again, then roll back again.";
        if (!AdminApprovalKeys.Verify(approvalKey, "restore-approval", content, flag.AdminApproval))
            return $"the flag does not carry {stated.AdminName}'s approval: no admin PIN was typed for it.";

        return null;
    }

    /// <summary>The name a register goes by in the places that still print one.</summary>
    public static string Name(int station) => string.Create(CultureInfo.InvariantCulture, $"Register {station}");
}
