/*
 * Draws a report page at the size its geometry gives, handing the painting to ReportPagePainter
 * along with the paper and ink brushes and the display's pixels-per-dip. Measuring asks for the
 * geometry's width and height, and rendering happens only once both page and geometry are set. A
 * new page also fills in the automation name and help text, since screen readers see the control
 * as one picture.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using JalmeTia.Core.Reporting;

namespace JalmeTia.App.Views;

/// <summary>A report page drawn on screen as it would be printed, in the
/// page's own geometry, with the given paper and ink brushes.</summary>
public sealed class ReportPageView : FrameworkElement
{
    public ReportPage? Page
    {
        get => (ReportPage?)GetValue(PageProperty);
        set => SetValue(PageProperty, value);
    }
    public PageGeometry? Geometry
    {
        get => (PageGeometry?)GetValue(GeometryProperty);
        set => SetValue(GeometryProperty, value);
    }

    public Brush Paper
    {
        get => (Brush)GetValue(PaperProperty);
        set => SetValue(PaperProperty, value);
    }

    public Brush Ink
    {
        get => (Brush)GetValue(InkProperty);
        set => SetValue(InkProperty, value);
    }

    /// <summary>
    /// Page only triggers a redraw, not a re-measure, because the control's size comes from
    /// Geometry alone.
    /// </summary>
    public static readonly DependencyProperty PageProperty =
        DependencyProperty.Register(nameof(Page), typeof(ReportPage), typeof(ReportPageView),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnPageChanged));

    /// <summary>
    /// Geometry also affects measure because MeasureOverride reads its width and height.
    /// </summary>
    public static readonly DependencyProperty GeometryProperty =
        DependencyProperty.Register(nameof(Geometry), typeof(PageGeometry), typeof(ReportPageView),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty PaperProperty =
        DependencyProperty.Register(nameof(Paper), typeof(Brush), typeof(ReportPageView),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty InkProperty =
        DependencyProperty.Register(nameof(Ink), typeof(Brush), typeof(ReportPageView),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

    protected override Size MeasureOverride(Size availableSize)
    {
        var geometry = Geometry;
        // The available size is ignored: the control asks for the page's full geometry, or for
        // zero size when there is none.
        return geometry is null ? default : new Size(geometry.Width, geometry.Height);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var page = Page;
        var geometry = Geometry;
        // With either value missing, nothing is drawn at all, not even the paper.
        if (page is not null && geometry is not null)
            Infrastructure.ReportPagePainter.Draw(drawingContext, page, geometry, Paper, Ink,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
    }

    private static void OnPageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not ReportPage page) return;
        // The control is one picture, so its automation name and help text
        // carry the whole of the page.
        AutomationProperties.SetName(d, page.Footer);
        // Blank lines are dropped after trimming, so the lines "  Total ", "" and "Tax" become
        // "Total. Tax".
        AutomationProperties.SetHelpText(d, string.Join(". ", page.Lines.Select(l => l.Text.Trim()).Where(t => t.Length > 0)));
    }
}
