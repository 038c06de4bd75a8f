using JalmeTia.Core;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.VendorPortal;
using JalmeTia.Data;
using JalmeTia.Data.Site;
using JalmeTia.ViewModels.Dialogs;

namespace JalmeTia.ViewModels.Dealers;

/// <summary>
/// The register's side of the vendor portal: a short line on a vendor's screen to invite them (Alt+W),
/// the changes vendors asked for on the portal, and a W-9 a vendor sent with their tax form.
/// </summary>
public static class VendorPortalFlows
{
    /// <summary>
    /// The line under the vendor form about the portal: invited and when, or invitable with Alt+W.
    /// Empty when the store has not switched the portal on at all (no line for nothing).
    /// </summary>
    public static string AccessLine(RegisterServices services, Dealer? dealer)
    {
        ArgumentNullException.ThrowIfNull(services);
        // An unsaved vendor (empty Id) has no portal access to show, so a new vendor form gets no
        // line at all.
        if (dealer == null || dealer.Id == Guid.Empty || !services.Settings.Store.VendorPortal.Enabled)
        {
            return string.Empty;
        }
        var access = services.VendorPortalDesk.AccessOf(dealer.Id);
        // Access that exists but is not enabled reads the same as never invited.
        if (access is not { Enabled: true })
        {
            return "Vendor portal: not invited (Alt-W invites them).";
        }
        // The date is shown in the register's local time, so an invitation sent late at night can
        // show the next calendar day.
        return $"Vendor portal: invited {access.Email} on {access.At.LocalDateTime:MMM d, yyyy} (Alt-W to invite again, reset their sign-in or remove them).";
    }

    /// <summary>What Alt+W runs: what to do with the vendor's portal access.</summary>
    public static async Task<string?> ManageAsync(RegisterServices services, Dealer dealer, AuthorizationResult auth)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(dealer);
        ArgumentNullException.ThrowIfNull(auth);
        var desk = services.VendorPortalDesk;
        var access = desk.AccessOf(dealer.Id);
        var menu = ManageMenu(dealer, access);
        // Esc, or a menu with nothing highlighted, returns null; the caller shows no message then.
        if (!await services.Dialogs.ShowAsync(menu) || menu.SelectedValue is not string choice)
        {
            return null;
        }
        // The admin PIN is named in who did it, so the record shows it was more than an operator's
        // own PIN.
        var by = auth.AdminPinEntered ? auth.Operator.Name + ", admin PIN" : auth.Operator.Name;
        if (choice == "remove")
        {
            var ask = new ConfirmViewModel("Remove portal access",
                $"Remove {dealer.Code} {dealer.Name}'s access to the vendor portal? Brightfield's site deletes their sales, statements and inventory there for this shop. You can invite them again.",
                yesLabel: "Remove access", destructive: true);
            if (!await services.Dialogs.ShowAsync(ask))
            {
                return null;
            }
            desk.Remove(dealer, by, auth.AdminPinEntered);
            return dealer.Code + "'s portal access is removed; Brightfield's site is told in a minute or so.";
        }
        if (choice == "reset")
        {
            var ask = new ConfirmViewModel("Reset portal sign-in",
                $"Reset {dealer.Code} {dealer.Name}'s vendor portal sign-in? Their two-step sign-in is turned off, they are signed out everywhere, and a fresh invitation goes to {access!.Email}. Their password is unchanged.",
                yesLabel: "Reset sign-in");
            if (!await services.Dialogs.ShowAsync(ask))
            {
                return null;
            }
            desk.ResetSignIn(dealer, by, auth.AdminPinEntered);
            return dealer.Code + "'s portal sign-in is reset; Brightfield's site turns their two-step sign-in off and emails " + access.Email + " in a minute or so.";
        }
        // Anything other than remove or reset, the "invite" row included, falls through to
        // inviting.
        var prompt = InvitePrompt(access, dealer);
        if (!await services.Dialogs.ShowAsync(prompt))
        {
            return null;
        }
        // The address comes back from Invite rather than from the prompt, so the message shows the
        // address that was actually used.
        var to = desk.Invite(dealer, prompt.Text, by, auth.AdminPinEntered);
        return $"Invitation for {dealer.Code} goes to {to.Email} in a minute or so (Brightfield's site sends it; the link lasts 7 days).";
    }

    /// <summary>The menu a manager sees from a vendor's screen: invite, redo, reset or remove.</summary>
    public static LookupViewModel ManageMenu(Dealer dealer, VendorPortalAccess? access)
    {
        ArgumentNullException.ThrowIfNull(dealer);
        var invited = access is { Enabled: true };
        var rows = new List<LookupRow>
        {
            new("invite", "1", invited ? "Invite again - email a new sign-up link (to " + access!.Email + " or another address)" : "Invite - email them a link to sign up", string.Empty),
        };
        if (invited)
        {
            rows.Add(new LookupRow("reset", "2", "Reset their sign-in - for a lost phone or lost recovery codes: two-step sign-in off, a new link by email", string.Empty));
            rows.Add(new LookupRow("remove", "3", "Remove their access - Brightfield's site deletes what it holds for them at this shop", string.Empty));
        }
        var menu = new LookupViewModel("Vendor portal - " + dealer.Code, ("", "What to do", ""),
            query => rows.Where(r => query.Trim().Length == 0 || r.Code == query.Trim() || r.Name.Contains(query.Trim(), StringComparison.CurrentCultureIgnoreCase)), "");
        menu.Notice = invited
            ? dealer.Name + " has access (invited at " + access!.Email + "). They see only their own sales, statements, checks and 1099s on Brightfield's site."
            : dealer.Name + " is not invited yet. Invited, they see only their own sales, statements, checks and 1099s on Brightfield's site - it is optional for them.";
        return menu;
    }

    /// <summary>What to say on the invite prompt: where a first invitation would go, or a redo's choice.</summary>
    public static PromptViewModel InvitePrompt(VendorPortalAccess? access, Dealer dealer)
    {
        ArgumentNullException.ThrowIfNull(dealer);
        const string title = "Invite to the vendor portal";
        var label = PromptLabel(access, dealer);
        // The prefill prefers the address already invited over the vendor form's address; with
        // neither, the box starts empty.
        var initial = access?.Email ?? dealer.Email ?? string.Empty;
        return new PromptViewModel(title, label, initial, VendorPortalDesk.EmailProblem, "Send invitation");
    }

    /// <summary>The invite prompt's label: where a first invitation would go, or a redo's choice of address.</summary>
    public static string PromptLabel(VendorPortalAccess? access, Dealer dealer)
    {
        ArgumentNullException.ThrowIfNull(dealer);
        // This also needs an email on the access record; enabled access with no email is treated
        // as a first invitation.
        if (access is not { Enabled: true, Email: { } invited })
        {
            return "Email address to send the invitation to:";
        }
        var onForm = dealer.Email?.Trim();
        // Addresses are compared ignoring case, so a form email that differs only in capital
        // letters is not shown as a second address.
        if (string.IsNullOrEmpty(onForm) || string.Equals(onForm, invited, StringComparison.OrdinalIgnoreCase))
        {
            return $"Email address to send the new invitation to (they are invited at {invited}):";
        }
        return $"Email address to send the new invitation to. They are invited at {invited}; the vendor form has {onForm}.";
    }

    /// <summary>
    /// The line on the vendors list: W-9s and changes still waiting, if any - nothing otherwise (no
    /// store on the portal, nothing waiting).
    /// </summary>
    public static string WaitingText(RegisterServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        var uploader = services.VendorPortal;
        // With no uploader, or the portal switched off, the line stays empty rather than claiming
        // nothing waits.
        if (uploader == null || !services.Settings.Store.VendorPortal.Enabled)
        {
            return string.Empty;
        }
        if (uploader.W9Alert != null)
        {
            // A key warning takes the whole line and hides the count, so a cashier sees the
            // warning even with nothing waiting.
            return "Vendor portal: W-9 key warning - see F11 then L, Alt-C";
        }
        // Both kinds count toward one total: change requests the uploader holds, plus W-9s waiting
        // in the store. One of each reads "2", with the plural "changes".
        var waiting = uploader.Pending.Count + VendorPortalUploader.W9sWaiting(services.VendorPortalStore).Count;
        return waiting == 0 ? string.Empty : $"Vendor change{(waiting == 1 ? string.Empty : "s")} waiting: {waiting} (F11 then L, Alt-C)";
    }

    /// <summary>Alt+C, bare like Alt+D and Alt+W: the vendors asked for changes to accept or turn down.</summary>
    public static LookupAction ChangesKey(RegisterServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        return new LookupAction("Alt+C", "Vendor changes",
            "Shows the changes vendors asked for on the vendor portal - a new mailing address, email or phone, or a W-9 - to accept or turn down.",
            async _ => await services.Dialogs.ShowAsync(ChangesList(services)));
    }

    /// <summary>Beside a pending change on the list: what would change, in a word a time.</summary>
    public static string WhatChanges(VendorChangeRequest request, Dealer? dealer)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only the parts that would really change are named, in lower case: for example "phone,
        // email".
        var changed = Parts(request, dealer).Where(p => p.Changes).Select(p => p.Part.ToLowerInvariant()).ToList();
        return changed.Count == 0 ? "nothing (it matches what is on file)" : string.Join(", ", changed);
    }

    /// <summary>A pending change in full: on file now beside what it would be after accepting.</summary>
    public static string InFull(VendorChangeRequest request, Dealer? dealer)
    {
        ArgumentNullException.ThrowIfNull(request);
        var lines = Parts(request, dealer).Select(p => p.Changes
            ? $"{p.Part} - now: {p.Now}. Accepting saves: {p.After}."
            : $"{p.Part} - unchanged: {p.Now}.");
        return $"{Who(dealer)} asked on the vendor portal on {request.CreatedAt.LocalDateTime:MMM d, yyyy}:\n\n"
            + $"{string.Join("\n", lines)}\n\n"
            + "Back on the list, F2 accepts it (it shows the change again and asks first) and F3 turns it down.";
    }

    /// <summary>F2 on the list: a change on file now beside what accepting saves, to confirm.</summary>
    public static VendorChangeConfirmViewModel Confirm(VendorChangeRequest request, Dealer? dealer)
    {
        ArgumentNullException.ThrowIfNull(request);
        const string title = "Accept {0}'s change?";
        // The title is formatted with the invariant culture, so the vendor code goes in as it
        // stands. Without a vendor it reads "a vendor".
        return new VendorChangeConfirmViewModel(string.Format(System.Globalization.CultureInfo.InvariantCulture, title, dealer?.Code ?? "a vendor"),
            $"{Who(dealer)} asked on the vendor portal on {request.CreatedAt.LocalDateTime:MMM d, yyyy}. On file now, and after accepting:",
            Parts(request, dealer));
    }

    /// <summary>A tax classification as the W-9 form words it; other than one is its own words.</summary>
    public static string ClassificationText(TaxClassification? classification, string? other)
    {
        var label = DealerFormViewModel.Classifications.FirstOrDefault(c => c.Value == classification)?.Label;
        // "Other" always shows the vendor's own words, even when the table has a label for it. An
        // unknown or null classification reads "Not given".
        return classification == TaxClassification.Other ? "Other: " + other : label ?? "Not given";
    }

    /// <summary>The W-9 as a line or two: who and what it is for, the masked tax ID and backup withholding.</summary>
    public static string W9Summary(VendorW9Received w9)
    {
        ArgumentNullException.ThrowIfNull(w9);
        return "W-9 (tax form): " + w9.MaskedTaxId + ", " + ClassificationText(w9.Classification, w9.OtherClassification) + (w9.BackupWithholding ? " - SUBJECT TO BACKUP WITHHOLDING" : string.Empty);
    }

    /// <summary>A W-9's changes to accept: each Tax-section part and what would change it.</summary>
    public static IReadOnlyList<VendorChangePart> W9Parts(VendorW9Received w9, Dealer? dealer)
    {
        ArgumentNullException.ThrowIfNull(w9);
        var doc = dealer?.Tax;
        // The W-9's business date comes from when it was submitted, in local time, so "W-9
        // received" shows that day rather than the day it was accepted.
        var after = w9.ApplyTo(doc, BusinessDate.Of(w9.SubmittedAt.ToLocalTime()));
        var parts = new List<VendorChangePart>
        {
            ComparedPart("Name for tax (line 1)", doc?.LegalName, after.LegalName),
            ComparedPart("Tax classification (line 3a)", doc?.Classification is null ? null : ClassificationText(doc.Classification, doc.OtherClassification), ClassificationText(after.Classification, after.OtherClassification)),
            new("Tax ID (Part I)", Clear(doc?.MaskedTaxId), w9.MaskedTaxId, true) { Status = doc?.HasTaxId == true ? "Replaced" : "Changes" },
            ComparedPart("W-9 received", doc?.W9Received?.ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture), after.W9Received?.ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture)),
            // Shown, but keeps what is on file: the vendor form.
            ShownPart("Business name (line 2)", dealer?.Business?.Name, w9.BusinessName),
            ShownPart("Address (lines 5 and 6)", dealer == null ? null : string.Join(", ", dealer.MailingLines.Skip(1)), w9.AddressText),
            ShownPart("Exemptions (lines 3b and 4)",
                doc?.ExemptFrom1099 == true ? "exempt from 1099: " + doc.ExemptReason : "not exempt from 1099",
                string.Join("; ", new[] { w9.ExemptPayeeCode is { } e ? "exempt payee code " + e : null, w9.FatcaCode is { } f ? "FATCA code " + f : null, w9.ForeignPartners ? "foreign partners, owners or beneficiaries (line 3b)" : null }.Where(s => s != null))),
            ShownPart("Signed (Part II)", null, w9.Signature + ", " + w9.SignedOn.ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture) + ", certification ticked" + (w9.BackupWithholding ? " - ITEM 2 CROSSED OUT: the IRS told them they are subject to backup withholding" : string.Empty)),
        };
        return parts;
    }

    /// <summary>A W-9 in full: each part on file now beside what the W-9 says.</summary>
    public static string W9InFull(VendorW9Received w9, Dealer? dealer)
    {
        ArgumentNullException.ThrowIfNull(w9);
        // This string must match the status set in ShownPart, or those rows would read as if
        // accepting saved them.
        var lines = W9Parts(w9, dealer).Select(p => p.Status == "Shown, not saved"
            ? $"{p.Part} - on file: {p.Now}. On the W-9: {p.After} (not saved by accepting)."
            : $"{p.Part} - now: {p.Now}. Accepting saves: {p.After}.");
        return $"{Who(dealer)} sent a W-9 on the vendor portal on {w9.SubmittedAt.LocalDateTime:MMM d, yyyy}:\n\n"
            + $"{string.Join("\n", lines)}\n\n"
            + "The tax ID shows only its last four here; once accepted, Alt-R on the vendor's Tax section shows it in full (admin PIN). "
            + "Back on the list, F2 accepts it (it shows it again, asks, then the admin PIN) and F3 turns it down.";
    }

    /// <summary>Before accepting a W-9: the Tax section on file now beside what accepting saves.</summary>
    public static VendorChangeConfirmViewModel ConfirmW9(VendorW9Received w9, Dealer? dealer)
    {
        ArgumentNullException.ThrowIfNull(w9);
        return new VendorChangeConfirmViewModel(
            string.Format(System.Globalization.CultureInfo.InvariantCulture, "Accept {0}'s W-9?", dealer?.Code ?? w9.VendorCode),
            $"{Who(dealer)} sent a Form W-9 on the vendor portal on {w9.SubmittedAt.LocalDateTime:MMM d, yyyy}. Their Tax section on file now, and after accepting:",
            W9Parts(w9, dealer))
        {
            CustomQuestion = "Accept it? Their Tax section takes the name, classification, tax ID and date; the parts marked \"Shown, not saved\" stay as they are on file (change them on the vendor form if the W-9 is right). Y for yes - then the admin PIN - N or Esc for no.",
        };
    }

    /// <summary>The note kept with an answer to a change: optional, short, and card numbers refused.</summary>
    public static string? NoteProblem(string text) => text.Length > 500
        ? "At most 500 characters."
        : JalmeTia.Core.Payments.CardNumberFilter.RefusalFor([text]);

    private static string Who(Dealer? dealer) => dealer == null ? "A vendor not on this register" : dealer.Code + " " + dealer.Name;

    private static VendorChangePart ShownPart(string part, string? now, string? onW9) => new(part, Clear(now), Clear(onW9), false) { Status = "Shown, not saved" };

    /// <summary>A blank value reads as "(none)"; anything else is trimmed.</summary>
    private static string Clear(string? s) => string.IsNullOrWhiteSpace(s) ? "(none)" : s.Trim();

    /// <summary>
    /// The comparison is made on the cleaned values, so null, blank and extra spaces all count as
    /// no change.
    /// </summary>
    private static VendorChangePart ComparedPart(string part, string? now, string? then) => new(part, Clear(now), Clear(then), !string.Equals(Clear(now), Clear(then), StringComparison.Ordinal));

    /// <summary>Each part they asked to change, and whether it really would change on this shop's record.</summary>
    public static IReadOnlyList<VendorChangePart> Parts(VendorChangeRequest request, Dealer? dealer)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The address is described without phone or email, so a contact change alone never marks
        // the mailing address as changed.
        static string Address(VendorDetails d) => new VendorDetails(d.AddressLine1, d.AddressLine2, d.City, d.State, d.Zip, null, null).Describe();
        // A vendor not on this register compares against all-empty details, so every part it asks
        // for shows as a change.
        var now = dealer == null ? new VendorDetails(null, null, null, null, null, null, null) : VendorDetails.Of(dealer);
        var then = request.After(now);
        // Contacts are trimmed only. A change in capital letters counts as a change here, unlike
        // the invite prompt.
        static string Contact(string? s) => s?.Trim() ?? string.Empty;
        var parts = new List<VendorChangePart>();
        parts.AddRange(new[]
        {
            (Part: "Mailing address", Now: Address(now), Then: Address(then)),
            (Part: "Phone", Now: Contact(now.Phone), Then: Contact(then.Phone)),
            (Part: "Email", Now: Contact(now.Email), Then: Contact(then.Email)),
        }.Select(p => new VendorChangePart(p.Part, None(p.Now), None(p.Then), !string.Equals(p.Now, p.Then, StringComparison.Ordinal))));
        return parts;
    }

    private static string None(string s) => s.Length == 0 ? "(none)" : s;

    /// <summary>
    /// Vendor change requests and W-9s from the vendor portal, with Enter showing one in full and
    /// F2/F3 accepting or turning it down.
    /// </summary>
    public static LookupViewModel ChangesList(RegisterServices services)
    {
        ArgumentNullException.ThrowIfNull(services);

        IEnumerable<LookupRow> Rows(string query)
        {
            // W-9s first, then the change requests.
            foreach (var w9 in VendorPortalUploader.W9sWaiting(services.VendorPortalStore))
            {
                var vendor = services.Dealers.ById(w9.VendorId);
                // A W-9 for a vendor not on this register is always listed whatever the query, so
                // it can still be answered.
                if (vendor == null || vendor.Matches(query))
                {
                    yield return new LookupRow(w9, vendor?.Code ?? w9.VendorCode, vendor?.Name ?? "(a vendor not on this register)", W9Summary(w9));
                }
            }
            // With no uploader, only W-9s are listed.
            var pending = services.VendorPortal?.Pending ?? [];
            foreach (var request in pending)
            {
                var vendor = services.Dealers.ById(request.VendorId);
                if (vendor == null || vendor.Matches(query))
                {
                    yield return new LookupRow(request, vendor?.Code ?? "?", vendor?.Name ?? "(a vendor not on this register)", WhatChanges(request, vendor));
                }
            }
        }

        async Task Answer(LookupViewModel list, bool accept)
        {
            // A W-9 takes its own answer: it fills the vendor's Tax section and needs the admin PIN.
            if (list.SelectedRow?.Value is VendorW9Received w9)
            {
                await AnswerW9(services, list, w9, accept);
                return;
            }
            if (list.SelectedRow?.Value is not VendorChangeRequest request)
            {
                return; // No request highlighted.
            }
            var vendor = services.Dealers.ById(request.VendorId);
            // Only accepting asks for confirmation first; turning down asks for a note after
            // authorization instead.
            if (accept && !await services.Dialogs.ShowAsync(Confirm(request, vendor)))
            {
                return;
            }
            // The authorization is asked for after the confirmation, so a manager sees the change
            // before entering a PIN.
            var auth = await services.Authorization.RequireAsync(Permission.Dealers, (accept ? "Accepting" : "Turning down") + " " + (vendor?.Code ?? "a vendor") + "'s change from the vendor portal");
            if (!auth.Granted)
            {
                return;
            }
            string? note = null;
            if (!accept)
            {
                var ask = new PromptViewModel("Turn the change down", "A note the vendor sees on the portal (optional):", string.Empty, NoteProblem, "Turn down");
                if (!await services.Dialogs.ShowAsync(ask))
                {
                    return;
                }
                note = ask.Text;
            }
            var by = auth.AdminPinEntered ? auth.Operator.Name + ", admin PIN" : auth.Operator.Name;
            // A RegisterBehindException becomes the notice instead of escaping; any other
            // exception still propagates.
            var result = Answering(() => accept
                ? services.VendorPortalDesk.Accept(request, by, auth.AdminPinEntered, note, ChangedBy.Of(auth))
                : services.VendorPortalDesk.Reject(request, by, auth.AdminPinEntered, note));
            // A failure keeps its own wording; else say it went through and the vendor sees it.
            list.Notice = result
                ?? (accept
                    ? "Accepted: " + vendor?.Code + "'s details are saved. The vendor sees the answer on the portal in a minute or so."
                    : "Turned down: nothing on " + vendor?.Code + " changed. The vendor sees the answer on the portal in a minute or so.");
            // The list is refreshed after a failure too, so it always shows what is still waiting.
            list.NoticeIsWarning = result != null;
            list.Refresh();
        }

        var showInFull = new LookupAction("Enter", "Show in full", "Shows the highlighted change in full: what the vendor has on file now, and what they asked for, part by part.", async list =>
        {
            if (list.SelectedRow?.Value is VendorW9Received shownW9)
            {
                var vendor = services.Dealers.ById(shownW9.VendorId);
                await services.Dialogs.ShowAsync(new MessageViewModel("W-9 sent by " + (vendor?.Code ?? shownW9.VendorCode), W9InFull(shownW9, vendor)));
            }
            else if (list.SelectedRow?.Value is VendorChangeRequest request)
            {
                var vendor = services.Dealers.ById(request.VendorId);
                await services.Dialogs.ShowAsync(new MessageViewModel("Change asked for by " + (vendor?.Code ?? "a vendor"), InFull(request, vendor)));
            }
        }, NeedsRow: true);

        var list = new LookupViewModel("Changes from vendors", ("Code", "Vendor", "What they want changed"), Rows, string.Empty,
            [
                new LookupAction("F2", "Accept", "Shows the highlighted change - each part on file now beside what it would be - and asks Y or N; yes saves only the parts the vendor changed (mailing address, phone, email - nothing else) and tells them. A W-9 then needs the admin PIN, and fills their Tax section.", list => Answer(list, true), NeedsRow: true, Tone: JalmeTia.ViewModels.Infrastructure.RailTone.Positive),
                new LookupAction("F3", "Turn down", "Turns the highlighted change or W-9 down, with a note the vendor sees; nothing on the vendor changes.", list => Answer(list, false), NeedsRow: true),
            ],
            showInFull);
        // A W-9 key warning, or ones stuck on an old register: say so where a cashier must notice.
        list.NoticeIsWarning = services.VendorPortal?.W9Alert != null || (services.VendorPortal?.W9Stranded ?? 0) > 0;
        list.Notice = (services.VendorPortal?.W9Alert is { } alert ? "W-9 KEY WARNING - " + alert : null)
            ?? (services.VendorPortal?.W9Stranded is > 0 and var stranded ? $"{stranded} W-9{(stranded == 1 ? " was" : "s were")} sent to your old main register and can't be opened here: ask those vendors to send theirs again. (Their W-9s are deleted from Brightfield's site after 30 days.)" : null)
            ?? (services.VendorPortal == null ? "This register does not reach Brightfield's site, so it has no changes from vendors." : "Vendors asked for these on the vendor portal - a mailing address, email or phone, or a W-9 for their Tax section. Highlight one: F2 shows it and asks before saving it on the vendor (a W-9: the admin PIN too), F3 turns it down.");
        return list;
    }

    /// <summary>Accept or turn down one W-9; accepting needs the admin PIN.</summary>
    private static async Task AnswerW9(RegisterServices services, LookupViewModel list, VendorW9Received w9, bool accept)
    {
        var vendor = services.Dealers.ById(w9.VendorId);
        if (accept && !await services.Dialogs.ShowAsync(ConfirmW9(w9, vendor)))
        {
            return;
        }
        // Accepting needs the tax permission; turning down needs only vendor maintenance.
        var auth = await services.Authorization.RequireAsync(accept ? Permission.DealerTaxId : Permission.Dealers, (accept ? "Accepting" : "Turning down") + " " + (vendor?.Code ?? w9.VendorCode) + "'s W-9 from the vendor portal");
        if (!auth.Granted)
        {
            return;
        }
        // This check comes after authorization because a grant alone does not show whether the
        // admin PIN was used.
        if (accept && !auth.AdminPinEntered)
        {
            // A W-9 writes a tax ID into the register: an operator's own PIN is not enough for it.
            list.Notice = "A W-9 needs the admin PIN: nothing was saved, and it still waits.";
            list.NoticeIsWarning = true;
            return;
        }
        string? note = null;
        if (!accept)
        {
            var ask = new PromptViewModel("Turn the W-9 down", "A note the vendor sees on the portal (optional) - say what to fix:", string.Empty, NoteProblem, "Turn down");
            if (!await services.Dialogs.ShowAsync(ask))
            {
                return;
            }
            note = ask.Text;
        }
        var by = auth.AdminPinEntered ? auth.Operator.Name + ", admin PIN" : auth.Operator.Name;
        // Accepting sends no note; only a turn-down carries one to the vendor.
        var error = Answering(() => accept
            ? services.VendorPortalDesk.AcceptW9(w9, by, auth.AdminPinEntered, ChangedBy.Of(auth))
            : services.VendorPortalDesk.RejectW9(w9, by, auth.AdminPinEntered, note));
        list.Notice = error ?? (accept
            ? $"Accepted: {vendor?.Code}'s Tax section is filled from their W-9 (tax ID {w9.MaskedTaxId}). The vendor sees the answer on the portal in a minute or so."
            : "Turned down: nothing on " + (vendor?.Code ?? w9.VendorCode) + " changed. The vendor sees the answer on the portal in a minute or so.");
        list.NoticeIsWarning = error != null;
        list.Refresh();
    }

    /// <summary>Runs an accept or turn-down; a register that is behind gives its message instead.</summary>
    private static string? Answering(Func<string?> answer)
    {
        try
        {
            return answer();
        }
        catch (RegisterBehindException ex)
        {
            return ex.Message;
        }
    }
}
