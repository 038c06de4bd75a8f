using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace JalmeTia.App.Infrastructure;

/// <summary>A rounded line just inside the element, in the theme's danger
/// colour, marking a field with a problem.</summary>
public static class ProblemBorder
{
    public static readonly DependencyProperty IsShownProperty =
        DependencyProperty.RegisterAttached("IsShown", typeof(bool), typeof(ProblemBorder),
            new PropertyMetadata(false, OnIsShownChanged));

    public static bool GetIsShown(DependencyObject element) => (bool)element.GetValue(IsShownProperty);
    public static void SetIsShown(DependencyObject element, bool value) => element.SetValue(IsShownProperty, value);

    /// <summary>Where the adorner this hung is kept, so going back to not-shown
    /// can take it down again rather than leaving the line behind.</summary>
    private static readonly DependencyProperty DrawnProperty =
        DependencyProperty.RegisterAttached("Drawn", typeof(Adorner), typeof(ProblemBorder), new PropertyMetadata(null));

    private static void OnIsShownChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        if (e.NewValue is true)
        {
            // Without an adorner layer yet, drawing is put off until Loaded. Setting it back to
            // false also unhooks this, so a late Loaded cannot draw a line that has been turned
            // off.
            if (!Draw(element)) element.Loaded += DrawWhenLoaded;
        }
        else
        {
            element.Loaded -= DrawWhenLoaded;
            if (element.GetValue(DrawnProperty) is ProblemAdorner adorner)
            {
                AdornerLayer.GetAdornerLayer(element)?.Remove(adorner);
                // The adorner holds the theme event handler, so the element stays reachable until
                // it is detached.
                adorner.Detach();
                element.ClearValue(DrawnProperty);
            }
        }
    }

    /// <summary>An element that is not laid out yet has no adorner layer, so
    /// its line is drawn once it has loaded.</summary>
    private static void DrawWhenLoaded(object sender, RoutedEventArgs e)
    {
        var element = (FrameworkElement)sender;
        element.Loaded -= DrawWhenLoaded;
        // It is checked again at load, since the flag may have been cleared in the meantime.
        if (GetIsShown(element)) Draw(element);
    }

    /// <summary>Draws any line whose element has since got an adorner layer,
    /// for the whole tree under <paramref name="root"/>.</summary>
    public static void DrawPending(DependencyObject root)
    {
        // For elements that got their layer some other way than loading. Draw skips any element
        // already holding an adorner, so calling this again adds nothing.
        if (root is FrameworkElement element && GetIsShown(element)) Draw(element);
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            DrawPending(VisualTreeHelper.GetChild(root, i));
    }

    private static bool Draw(FrameworkElement element)
    {
        // One line at most per element.
        if (element.GetValue(DrawnProperty) is not null) return true;
        var layer = AdornerLayer.GetAdornerLayer(element);
        if (layer is null) return false;
        var adorner = new ProblemAdorner(element);
        layer.Add(adorner);
        element.SetValue(DrawnProperty, adorner);
        return true;
    }

    /// <summary>Redrawn on a theme switch, since the colour is fetched at render
    /// time and a switch does not rebuild what was put on the element itself.</summary>
    private sealed class ProblemAdorner : Adorner
    {
        public ProblemAdorner(UIElement adorned) : base(adorned)
        {
            IsHitTestVisible = false;
            ThemeManager.Applied += Redraw;
        }

        public void Detach() => ThemeManager.Applied -= Redraw;

        private void Redraw(object? sender, EventArgs e) => InvalidateVisual();

        protected override void OnRender(DrawingContext drawingContext)
        {
            var brush = Application.Current?.TryFindResource("DangerBrush") as Brush ?? Brushes.Red;
            var rect = new Rect(AdornedElement.RenderSize);
            // The line is drawn one pixel inside the edges, so the 2-wide pen reaches the border
            // but stays within the element. Elements of 2 pixels or less in either size get no
            // line.
            rect.Inflate(-1, -1);
            if (rect.Width > 0 && rect.Height > 0)
                drawingContext.DrawRoundedRectangle(null, new Pen(brush, 2), rect, 4, 4);
        }
    }
}
