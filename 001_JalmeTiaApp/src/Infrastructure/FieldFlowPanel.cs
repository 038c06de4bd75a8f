using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace JalmeTia.App.Infrastructure;

/// <summary>
/// Feldpanel mit zwei Modi:
/// KOMFORT: Felder mit fester Breite in einer Zeile; ein als Stretch markiertes
/// Feld nimmt die Restbreite (mindestens StretchMinWidth). Fuellt die Zeile die
/// verfuegbare Breite nicht, bleibt rechts Freiraum.
/// NARROW (Reflow.IsNarrow gesetzt): alle Felder skalieren mit WidthFactor
/// (min 1,0); Zeilen brechen an der verfuegbaren Breite. Ein Stretch-Feld
/// belegt eine eigene Zeile ueber die volle Breite. Ohne begrenzte verfuegbare
/// Breite behaelt das Stretch-Feld seine skalierte FieldWidth.
/// </summary>
public sealed class FieldFlowPanel : Panel
{
    /// <summary>Soll-Feldbreite in Basiseinheiten. Wird im Schmalmodus mit
    /// WidthFactor skaliert.</summary>
    public static readonly DependencyProperty FieldWidthProperty =
        DependencyProperty.RegisterAttached("FieldWidth", typeof(double), typeof(FieldFlowPanel),
            new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    /// <summary>Feld belegt im Komfortmodus die nach den Fest-Feldern verbleibende
    /// Zeilenbreite, im Schmalmodus eine eigene Zeile ueber die volle Breite.</summary>
    public static readonly DependencyProperty IsStretchProperty =
        DependencyProperty.RegisterAttached("IsStretch", typeof(bool), typeof(FieldFlowPanel),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public static double GetFieldWidth(UIElement element) =>
        (double)(element ?? throw new System.ArgumentNullException(nameof(element))).GetValue(FieldWidthProperty);
    public static void SetFieldWidth(UIElement element, double value) =>
        (element ?? throw new System.ArgumentNullException(nameof(element))).SetValue(FieldWidthProperty, value);
    public static bool GetIsStretch(UIElement element) =>
        (bool)(element ?? throw new System.ArgumentNullException(nameof(element))).GetValue(IsStretchProperty);
    public static void SetIsStretch(UIElement element, bool value) =>
        (element ?? throw new System.ArgumentNullException(nameof(element))).SetValue(IsStretchProperty, value);

    /// <summary>Skalierungsfaktor der Feldbreiten (Werte unter 1,0 gelten als 1,0).
    /// Gilt nur im Schmalmodus (Reflow.IsNarrow am Panel); im Komfortmodus
    /// wirken die unskalierten FieldWidth-Werte.</summary>
    public static readonly DependencyProperty WidthFactorProperty =
        DependencyProperty.Register(nameof(WidthFactor), typeof(double), typeof(FieldFlowPanel),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Mindestbreite des Stretch-Felds im Komfortmodus. Bei zu wenig
    /// Platz dafuer uebernimmt die rechte Kante den Restverlust.</summary>
    public double StretchMinWidth { get; set; } = 150.0;

    public double WidthFactor
    {
        get => (double)GetValue(WidthFactorProperty);
        set => SetValue(WidthFactorProperty, value);
    }

    /// <summary>
    /// The narrow flag is read from the panel itself, not from its children.
    /// </summary>
    private bool Narrow => Reflow.GetIsNarrow(this);

    /// <summary>
    /// Measure and arrange both call this with the panel width, so both passes see the same layout.
    /// Arrange relies on DesiredSize left over from measure.
    /// </summary>
    private List<(UIElement element, double x, double width, int line)> Plan(double available)
    {
        var visible = InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();
        var result = new List<(UIElement, double, double, int)>();
        if (!Narrow)
        {
            // Komfortmodus: Stretch = verbleibende Breite (min. StretchMinWidth), eine Zeile.
            double fixedSum = visible.Where(c => !GetIsStretch(c)).Sum(GetFieldWidth);
            // Example: available 500 and fixed fields summing to 300 give stretch 200. With fixed
            // fields summing to 400, stretch stays 150 and the row reaches 550, past the right
            // edge. With unbounded width, stretch gets StretchMinWidth.
            double stretchWidth = double.IsInfinity(available) ? StretchMinWidth : System.Math.Max(StretchMinWidth, available - fixedSum);
            double x = 0;
            foreach (var c in visible)
            {
                double width = GetIsStretch(c) ? stretchWidth : GetFieldWidth(c);
                result.Add((c, x, width, 0));
                x += width;
            }
            return result; // Felder links, Freiraum rechts
        }
        double factor = System.Math.Max(1.0, WidthFactor);
        // With unbounded width no wrap ever happens, because no sum exceeds double.MaxValue.
        double limit = double.IsInfinity(available) ? double.MaxValue : available;
        int line = 0;
        double lineX = 0;
        foreach (var c in visible)
        {
            if (GetIsStretch(c))
            {
                // A stretch field opens a new line only when the current line already holds
                // fields. After it, line++ makes the next field start on a fresh line.
                line += lineX > 0 ? 1 : 0; // kein Leerumbruch vor Zeilenanfang
                result.Add((c, 0, double.IsInfinity(available) ? GetFieldWidth(c) * factor : available, line));
                line++;
                lineX = 0;
            }
            else
            {
                // Example: FieldWidth 100 at factor 1.5 gives 150, capped at the line limit.
                double width = System.Math.Min(GetFieldWidth(c) * factor, limit); // uebergrosses Feld auf Zeilenbreite begrenzen
                // The 0.5 tolerance keeps a field on the line when rounding puts the sum just past
                // the limit. Because of lineX > 0, the first field of a line is always placed
                // there and never causes an empty line.
                if (lineX > 0 && lineX + width > limit + 0.5)
                {
                    line++;
                    lineX = 0;
                }
                result.Add((c, lineX, width, line));
                lineX += width;
            }
        }
        return result;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var plan = Plan(availableSize.Width);
        var lineH = new Dictionary<int, double>();
        double widest = 0;
        foreach (var (element, x, width, line) in plan)
        {
            // Height is left unbounded so each field reports its natural height, which sets the
            // height of its line.
            element.Measure(new Size(width, double.PositiveInfinity));
            lineH[line] = System.Math.Max(lineH.GetValueOrDefault(line), element.DesiredSize.Height);
            widest = System.Math.Max(widest, x + width);
        }
        foreach (UIElement c in InternalChildren)
        {
            // Collapsed children are still measured, at zero size, so they keep a valid measure
            // state.
            if (c.Visibility == Visibility.Collapsed) { c.Measure(new Size(0, 0)); }
        }
        double totalHeight = lineH.Values.Sum();
        // Comfort mode can plan wider than the available width. The reported size is clamped to
        // it, and only unbounded width reports the full planned width.
        return new Size(double.IsInfinity(availableSize.Width) ? widest : System.Math.Min(widest, availableSize.Width), totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var plan = Plan(finalSize.Width);
        // Lines must be stacked in ascending order to get their Y offsets, hence the sorted
        // dictionary.
        var lineH = new SortedDictionary<int, double>();
        foreach (var (element, _, _, line) in plan)
        {
            lineH[line] = System.Math.Max(lineH.GetValueOrDefault(line), element.DesiredSize.Height);
        }
        var lineY = new Dictionary<int, double>();
        double y = 0;
        foreach (var (line, height) in lineH)
        {
            lineY[line] = y;
            y += height;
        }
        foreach (var (element, x, width, line) in plan)
        {
            double h = element.DesiredSize.Height;
            // Each element keeps its desired height and is placed against the bottom edge of its
            // line, so shorter fields line up at the line bottom.
            element.Arrange(new Rect(x, lineY[line] + lineH[line] - h, width, h)); // Zeilenunterkante
        }
        return finalSize;
    }
}
