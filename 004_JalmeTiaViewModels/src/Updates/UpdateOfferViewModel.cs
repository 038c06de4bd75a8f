using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Data.Update;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Updates;

/// <summary>
/// The full paper for a new version: overlays the screen when a newer version is ready, until the
/// user chooses: <b>Update now</b> (Alt-U) or <b>Not now</b> (N / Esc). <see cref="Why"/> names
/// why it is offered.
/// </summary>
public sealed partial class UpdateOfferViewModel : DialogViewModel
{
    /// <summary>The heading over <see cref="UpdateOffer.Notes"/>: this is what the version brings
    /// the register.</summary>
    public const string BringsHeading = "What it brings";

    /// <summary>
    /// A dash followed by one space; a dash with no space is not a bullet and the line falls to
    /// sentence splitting.
    /// </summary>
    private const string BulletText = "- ";

    public UpdateOfferViewModel(UpdateOffer offer, string? why = null)
    {
        Offer = offer ?? throw new System.ArgumentNullException(nameof(offer));
        Why = why ?? string.Empty;
    }

    public UpdateOffer Offer { get; }

    /// <summary>The sentence saying what this is <i>for</i>, when the offer is not simply there
    /// to take. Empty for an ordinary offer.</summary>
    public string Why { get; }

    public override string Title => $"Update ready: Contoso-Mall-Manager {Offer.Version}";

    public string Heading =>
        $"Contoso-Mall-Manager {Offer.Version} is ready to install. This register runs {Offer.Current}.";

    public override DialogBranding Branding => new(
        Title: "Update ready",
        Label: "Contoso-Mall-Manager " + Offer.Version,
        Intro: "Ready to install. Updating closes the register, installs it and opens it again by "
            + "itself in a minute or two; sales, settings and everything else are kept.",
        Hint: "Alt+U updates now. N or Esc puts it off until the program next opens.");

    public string RunsLine => $"This register runs {Offer.Current}.";

    /// <summary>What the register needs. Empty on a version that gates nothing.</summary>
    public string Needed => string.Join(" ", new[]
        {
            Why,
            Offer.Required
                ? "Contoso no longer supports the version this register runs, so this update is needed - install it today if you can."
                : string.Empty,
        }.Where(line => line.Length > 0));

    /// <summary>Empty or blank notes name that instead of showing a blank.</summary>
    public string Notes
        => string.IsNullOrWhiteSpace(Offer.Notes) ? "Contoso gave no notes for this release." : Offer.Notes;

    /// <summary>The screen's notes as lines with their lead-ins.</summary>
    public IReadOnlyList<UpdateNote> NoteItems
        => SplitNotes(Notes, "Contoso-Mall-Manager " + Offer.Version);

    public static string WhatHappens =>
        "Update now closes the register, installs the update and opens it again by itself in a minute or "
        + "two. Sales, settings and everything else are kept.";

    public static string KeysLine =>
        "Alt-U to update now. N or Esc for not now - it is offered again when the program next opens.";

    protected override IReadOnlyList<RailAction> BuildActions()
        =>
        [
            new RailAction(
                "Alt+U",
                "Update now",
                new RelayCommand(Accept),
                RailTone.Primary)
            {
                Help = "Closes the register, installs this update and opens it again by itself in a minute or two. Nothing is lost."
            },
            new RailAction("N", "Not now", new RelayCommand(Cancel))
            {
                Help = "Puts the update off: it is offered again when the program next opens, or when a newer one is ready."
            },
            new RailAction("Esc", "Not now", new RelayCommand(Cancel), RailTone.Normal, false)
            {
                Help = "Puts the update off: it is offered again when the program next opens, or when a newer one is ready."
            },
        ];

    /// <summary>
    /// The notes as lines with their lead-ins: the dashed lines when there are any; otherwise the
    /// sentences of the body, one row each. The release line itself is never a row.
    /// </summary>
    public static IReadOnlyList<UpdateNote> SplitNotes(string notes, string releaseLine)
    {
        ArgumentNullException.ThrowIfNull(notes);
        // Split on '\n' only; Trim removes the '\r' of CRLF notes. Lines equal to the release line
        // are dropped before bullets are sought.
        var lines = notes.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && line != releaseLine)
            .ToList();
        // If even one line is dashed, only dashed lines are kept and undashed prose is left out.
        var dashed = lines.Where(line => line.StartsWith(BulletText, StringComparison.Ordinal))
            .Select(line => line[BulletText.Length..])
            .ToList();
        if (dashed.Count == 0)
        {
            // With no dashed lines every sentence becomes a row, e.g. "Faster tills. Fixes
            // printing." gives two rows.
            dashed = lines
                .SelectMany(line => SentenceEnd().Split(line))
                .Select(sentence => sentence.Trim())
                .Where(sentence => sentence.Length > 0)
                .ToList();
        }

        return [..dashed.Select(UpdateNote.Parse)];
    }

    /// <summary>Sentence ends followed by a capital letter or an opening quote.</summary>
    [GeneratedRegex("(?<=[.!?])\\s+(?=[\"\\u201cA-Z])")]
    private static partial Regex SentenceEnd();
}
