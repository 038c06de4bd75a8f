/*
 * Renders a check page preview at a fixed letter size by handing the page, the paper and ink
 * brushes and the display's pixels-per-DIP to CheckPagePainter. Page, Stock, Paper and Ink are
 * dependency properties marked AffectsRender, so setting any of them redraws the element. Changing
 * Page also refreshes the automation name and help text that screen readers announce.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using JalmeTia.App.Infrastructure;
using JalmeTia.Core.Checks;

namespace JalmeTia.App.Views;

/// <summary>One preview of a check page, drawn by CheckPagePainter on a sheet of paper with ink.
/// While the page has no lines yet, the stock is drawn in their place.</summary>
public sealed class CheckPageView : FrameworkElement
{
    /// <summary>
    /// Besides redrawing, a new Page runs OnPageChanged to update what assistive technology reads
    /// out.
    /// </summary>
    public static readonly DependencyProperty PageProperty = DependencyProperty.Register(
        nameof(Page), typeof(CheckPage), typeof(CheckPageView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender,
            OnPageChanged));

    /// <summary>
    /// The stock is drawn only while the page has no lines, so once lines exist, changing it
    /// redraws the element but shows nothing different.
    /// </summary>
    public static readonly DependencyProperty StockProperty = DependencyProperty.Register(
        nameof(Stock), typeof(CheckStock), typeof(CheckPageView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PaperProperty = DependencyProperty.Register(
        nameof(Paper), typeof(Brush), typeof(CheckPageView),
        new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty InkProperty = DependencyProperty.Register(
        nameof(Ink), typeof(Brush), typeof(CheckPageView),
        new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

    public CheckPage? Page
    {
        get => (CheckPage?)GetValue(PageProperty);
        set => SetValue(PageProperty, value);
    }

    public CheckStock? Stock
    {
        get => (CheckStock?)GetValue(StockProperty);
        set => SetValue(StockProperty, value);
    }

    public Brush? Paper
    {
        get => (Brush?)GetValue(PaperProperty);
        set => SetValue(PaperProperty, value);
    }

    public Brush? Ink
    {
        get => (Brush?)GetValue(InkProperty);
        set => SetValue(InkProperty, value);
    }

    // A letter-size page, 8.5 x 11 inches at 96 DIPs an inch.
    protected override Size MeasureOverride(Size availableSize) => new Size(816, 1056);

    protected override void OnRender(DrawingContext drawingContext)
    {
        var page = Page;
        // Without a page nothing is drawn, not even the stock.
        if (page == null) return;
        CheckPagePainter.Draw(drawingContext, page, Paper, Ink,
            VisualTreeHelper.GetDpi(this).PixelsPerDip,
            // Nothing on the page yet: the stock is drawn instead.
            stock: page.Lines.Count == 0 ? Stock : null);
    }

    private static void OnPageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not CheckPage page) return;
        AutomationProperties.SetName(d, page.Name);
        // Line breaks become sentence breaks so the help text reads as one line; on Windows,
        // "Total\r\nPaid" turns into "Total. Paid".
        AutomationProperties.SetHelpText(d, page.Text.Replace(Environment.NewLine, ". ", StringComparison.Ordinal));
    }
}
