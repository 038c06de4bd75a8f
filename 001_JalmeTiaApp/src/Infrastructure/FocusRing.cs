using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace JalmeTia.App.Infrastructure;

/// <summary>Puts one ring on whatever has the keyboard, wherever it is —
/// instead of leaving it to Windows' own one-pixel line, which nobody sees
/// from arm's length.</summary>
public static class FocusRing
{
    /// <summary>The ring currently shown, if any.</summary>
    private static Adorner? _current;

    private static bool _registered;

    /// <summary>Hooks keyboard focus for every element; only the first call
    /// registers.</summary>
    public static void Enable()
    {
        // Class handlers cannot be taken off, so a second registration would show every ring
        // twice.
        if (_registered) return;
        _registered = true;
        EventManager.RegisterClassHandler(typeof(UIElement), UIElement.GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler((_, e) => Show(e.NewFocus as FrameworkElement)));
        EventManager.RegisterClassHandler(typeof(UIElement), UIElement.LostKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler((_, _) => Remove()));
    }

    /// <summary>Names the element in the template that the ring should hug
    /// instead of the whole of it. An element without the part keeps the
    /// whole-element ring.</summary>
    public static readonly DependencyProperty PartProperty =
        DependencyProperty.RegisterAttached("Part", typeof(string), typeof(FocusRing), new PropertyMetadata(default(string)));

    public static string? GetPart(DependencyObject element) => (string?)element.GetValue(PartProperty);
    public static void SetPart(DependencyObject element, string? value) => element.SetValue(PartProperty, value);

    public static void Show(FrameworkElement? element)
    {
        // Only one ring is kept at a time, so the last one goes before anything else happens, even
        // when no new ring is shown.
        Remove();
        // The window itself gets no ring.
        if (element is null or Window || !element.IsKeyboardFocused) return;
        var ring = element;
        var part = GetPart(element);
        // If the named part cannot be found in the template, the ring hugs the whole element.
        if (part is { Length: > 0 } && element is Control control
            && control.Template?.FindName(part, control) is FrameworkElement named)
            ring = named;
        var layer = AdornerLayer.GetAdornerLayer(ring);
        // An element not yet in an adorned tree gets no ring. Unlike the problem border, nothing
        // retries this later.
        if (layer is null) return;
        _current = new RingAdorner(ring);
        layer.Add(_current);
    }

    private static void Remove()
    {
        if (_current is { AdornedElement: { } element })
        {
            AdornerLayer.GetAdornerLayer(element)?.Remove(_current);
        }
        _current = null;
    }

    /// <summary>Sits just outside the element, in the theme's focus ring brush
    /// and thickness.</summary>
    private sealed class RingAdorner : Adorner
    {
        public RingAdorner(UIElement adorned) : base(adorned) => IsHitTestVisible = false;

        protected override void OnRender(DrawingContext drawingContext)
        {
            var width = Application.Current?.TryFindResource("FocusRingThickness") is double rule ? rule : 2;
            var brush = Application.Current?.TryFindResource("FocusRingActiveBrush") as Brush ?? Brushes.Black;
            var rect = new Rect(AdornedElement.RenderSize);
            // The ring is grown outward by half its thickness plus one, so its whole stroke sits
            // outside the element. With the default of 2, every edge is pushed out by 2.
            rect.Inflate(width / 2 + 1, width / 2 + 1);
            drawingContext.DrawRoundedRectangle(null, new Pen(brush, width), rect, 4, 4);
        }
    }
}
