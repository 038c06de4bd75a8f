namespace JalmeTia.ViewModels.Display;

/// <summary>
/// The size a dialog opens at, its limits, whether the cashier may resize it, and the width
/// below which its content counts as narrow.
///
/// <c>NaN</c> on Width or Height fits the content instead; a <c>NaN</c> Width is then taken
/// as <see cref="MaxWidth"/> when judging whether the dialog is narrow.
/// </summary>
public sealed record DialogSize(double Width, double Height,
	double MinWidth, double MinHeight, double MaxWidth, double MaxHeight,
	bool Resizable, double NarrowBelow)
{
	/// <summary>True when the dialog sizes itself to its content.</summary>
	public bool FitsContent => double.IsNaN(Width) || double.IsNaN(Height);

	/// <summary>
	/// <see cref="DialogLayout.Chrome"/> is taken off the width before the width is divided by scale. The scale is floored at 0.01
	/// so a zero or negative value cannot divide by zero.
	/// </summary>
	public bool IsNarrow(double scale, double textFactor) =>
		DisplayScale.NarrowRoom(((double.IsNaN(Width) ? MaxWidth : Width) - DialogLayout.Chrome) / Math.Max(0.01, scale), textFactor, NarrowBelow);
}
