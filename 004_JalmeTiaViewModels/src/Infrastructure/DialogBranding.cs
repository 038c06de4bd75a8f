using System.Globalization;
using System.Linq;

namespace JalmeTia.ViewModels.Infrastructure;

/// <summary>
/// What one dialog asks of its host's brand: the strapped head (<see cref="Title"/> ·
/// <see cref="Label"/> · <see cref="Intro"/>), the <see cref="Hint"/>, and the
/// register <see cref="Steps"/>, numbered in <see cref="StepRows"/>.
/// </summary>
public sealed record DialogBranding(string Title, string Label, string Intro, string Hint, IReadOnlyList<BrandStep>? Steps = null)
{
    /// <summary>The steps, each with its place counted from one.</summary>
    public IReadOnlyList<BrandStepRow> StepRows { get; } =
        Steps?.Select((step, i) => new BrandStepRow(i + 1, step)).ToList() ?? new List<BrandStepRow>();

    /// <summary>Whether there are any steps to draw.</summary>
    public bool HasSteps => StepRows.Count > 0;
}

/// <summary>A step with its number: the mark is a check once the step is done.</summary>
public sealed record BrandStepRow(int Number, BrandStep Step)
{
    /// <summary>
    /// A finished step shows a check in place of its number, so a row reads 1, 2, ✓ or ✓, 2, 3
    /// depending on state; the number still counts from one.
    /// </summary>
    public string Mark => Step.IsDone ? "✓" : Number.ToString(CultureInfo.InvariantCulture);
}
