using CommunityToolkit.Mvvm.Input;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Dealers;

/// <summary>
/// One line the confirm panel shows for one header: a label, what is on file now,
/// what it would be after. Changes is what the
/// question checks to decide whether there is anything to save - the panel
/// also shows the lines that would NOT change, so the operator sees the whole
/// submission before they accept it, not just the bits that move.
/// </summary>
public sealed record VendorChangePart(
    string Part,
    string Now,
    string After,
    bool Changes)
{
    /// <summary>
    /// How this part's row reads on the list, and carried into
    /// <see cref="Spoken" /> - "Shown, not saved" is a different word from
    /// "Unchanged" or "Updated".
    /// </summary>
    public string? Status { get; init; }

    /// <summary>
    /// The heading over <see cref="After" /> - "On the W-9" rather than
    /// "After accepting" when the part was shown but not saved.
    /// </summary>
    public string AfterLabel => Status == "Shown, not saved"
        ? "On the W-9"
        : "After accepting";

    /// <summary>The right-hand column: the change's own word when it has one, otherwise "Changes" / "Unchanged".</summary>
    public string ChangeText => Status ?? (Changes ? "Changes" : "Unchanged");

    /// <summary>
    /// A part with a Status always reads "on the W-9" for After, even when Changes is false.
    /// Without a Status, an unchanged part speaks only its current value, because After would
    /// repeat it.
    /// </summary>
    public string Spoken => Status is null
        ? Changes
            ? $"{Part}: on file now {Now}; after accepting {After}."
            : $"{Part}: unchanged, {Now}."
        : $"{Part}, {Status}: on file now {Now}; on the W-9 {After}.";
}

/// <summary>
/// The vendor self-edit list's confirm, shown as a dialog.
/// Y on the Accept rail is the one action that saves anything; N on the No rail
/// or Esc leaves the change waiting (rejecting is always the
/// equal other door, never a trap). This VM carries the parts to preview and the
/// question asked about them.
/// </summary>
public sealed class VendorChangeConfirmViewModel : DialogViewModel
{
    /// <summary>
    /// Parts is kept as it is passed in, and the list and Question are read straight from it, so
    /// its order is the order shown.
    /// </summary>
    public VendorChangeConfirmViewModel(
        string title,
        string intro,
        IReadOnlyList<VendorChangePart> parts)
    {
        Title = title;
        Intro = intro;
        Parts = parts;
    }

    /// <summary>
    /// Title is overridden from DialogViewModel and stays fixed after construction.
    /// </summary>
    public override string Title { get; }

    /// <summary>
    /// What is asked before the detail: the radio's own phrasing ("Matches the W-9
    /// on file?"), not a notice of what is about to happen (the
    /// "Matches the W-9 on file" verb, reversed from the radio's side).
    /// </summary>
    public string Intro { get; }

    public IReadOnlyList<VendorChangePart> Parts { get; }

    /// <summary>
    /// A question another panel's policy needs asked differently - DBA's wants to
    /// know whether the name on disk or the name on the W-9 wins, which is not the
    /// accept/reject question the radio's own intro poses. Null
    /// keeps this panel's word ("Accept it? ...").
    /// </summary>
    public string? CustomQuestion { get; init; }

    /// <summary>
    /// The wording depends on whether any part has Changes set, not on the parts' Status. With an
    /// empty Parts list, Any is false, so the "Nothing on file would change" wording shows.
    /// </summary>
    public string Question => CustomQuestion ?? (Parts.Any(part => part.Changes)
        ? "Accept it? Only the parts marked Changes are saved. Y for yes, N or Esc for no."
        : "Nothing on file would change - it matches what the vendor asked for. " +
          "Accept it to answer them? Y for yes, N or Esc for no.");

    /// <summary>
    /// Y is the only action that calls Accept. Both N and Esc call Cancel, so declining takes one
    /// key either way and the change stays pending.
    /// </summary>
    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new("Y", "Yes, accept", new RelayCommand(Accept), RailTone.Positive)
        {
            // This help text promises that only the parts marked Changes are saved, matching the
            // Question wording. If the save rule changes, both strings need to change with it.
            Help = "Saves the parts marked Changes on the vendor and tells them.",
        },
        new("N", "No", new RelayCommand(Cancel))
        {
            Help = "Goes back to the list; nothing is saved and the change still waits.",
        },
        new("Esc", "No", new RelayCommand(Cancel), ShowOnRail: false)
        {
            Help = "Goes back to the list; nothing is saved.",
        },
    ];
}
