using System.Threading.Tasks;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Dialogs;

/// <summary>
/// One control at the bottom of the table - what the table itself offers, with keyboard access
/// through the accelerator rail.
/// </summary>
/// <param name="Gesture">The key that reaches it.</param>
/// <param name="Label">The button's caption.</param>
/// <param name="Help">What the control does.</param>
/// <param name="Run">What pressing it does to the open lookup.</param>
/// <param name="NeedsRow">Whether it acts on a selected row.</param>
/// <param name="Tone">Visual meaning.</param>
public sealed record LookupAction(
    string Gesture, string Label, string Help,
    System.Func<LookupViewModel, Task> Run, bool NeedsRow = false, RailTone Tone = RailTone.Normal)
{
    /// <summary>Whether it is offered when nothing matches the search.</summary>
    public bool OfferWhenNoMatches { get; init; } = true;
}
