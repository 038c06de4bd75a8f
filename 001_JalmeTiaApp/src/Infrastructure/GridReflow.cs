using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using JalmeTia.ViewModels.Display;

namespace JalmeTia.App.Infrastructure;

/// <summary>
/// Attached layout rules that WPF can't express on its own.
///
/// Narrow rooms: an element can carry a design width below which its room is
/// narrow. IsNarrow is recomputed from the element's actual width and the text
/// factor, and it is inherited down the subtree.
///
/// Stacking: a grid with a stack order is rehoused into lines while its room is
/// narrow. It is restored to its captured layout when the room widens again.
///
/// Text scaling: design widths, maximum widths, line heights and DataGrid
/// column widths are scaled by the global text factor.
/// </summary>
public static class Reflow
{
    /// <summary>Minimum design width for a star column when DataGrid columns are
    /// scaled by the text factor.</summary>
    public const double StarColumnMinWidth = 120d;

    public static readonly DependencyProperty IsNarrowProperty =
        DependencyProperty.RegisterAttached(
            "IsNarrow",
            typeof(bool),
            typeof(Reflow),
            new FrameworkPropertyMetadata(
                false,
                FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsMeasure,
                OnIsNarrowChanged));

    /// <summary>True when this element sits in a narrow room. The value is set
    /// directly or from <see cref="NarrowBelowProperty"/>, and it is inherited
    /// down the subtree.</summary>
    public static bool GetIsNarrow(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(IsNarrowProperty);
    }

    public static void SetIsNarrow(DependencyObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(IsNarrowProperty, value);
    }

    /// <summary>The design width below which this element's room is narrow. IsNarrow
    /// is recomputed from the element's actual width and the text factor when this
    /// is set, when the element is resized, and when a theme is applied.</summary>
    public static readonly DependencyProperty NarrowBelowProperty =
        DependencyProperty.RegisterAttached(
            "NarrowBelow",
            typeof(double),
            typeof(Reflow),
            new PropertyMetadata(0d, OnNarrowBelowChanged));

    public static double GetNarrowBelow(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (double)element.GetValue(NarrowBelowProperty);
    }

    public static void SetNarrowBelow(DependencyObject element, double value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(NarrowBelowProperty, value);
    }

    private static void OnNarrowBelowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        void OnSize(object sender, SizeChangedEventArgs args)
        {
            var el = (FrameworkElement)sender;
            SetIsNarrow(el, DisplayScale.NarrowRoom(el.ActualWidth, ThemeManager.TextFactor, GetNarrowBelow(el)));
        }
        // The local function gives a fresh delegate on each call, so this removal only takes out a
        // handler that is the same delegate instance.
        element.SizeChanged -= OnSize;
        element.SizeChanged += OnSize;
        void Apply() => SetIsNarrow(element, DisplayScale.NarrowRoom(element.ActualWidth, ThemeManager.TextFactor, GetNarrowBelow(element)));
        // A theme switch changes the text factor without resizing the element, so
        // SizeChanged wouldn't fire; ThemeManager.Applied carries it. Unload detaches
        // so short-lived windows don't stay subscribed.
        EventHandler themeApplied = (sender, args) => element.Dispatcher.BeginInvoke((Action)Apply);
        ThemeManager.Applied += themeApplied;
        element.Unloaded += (_, __) => ThemeManager.Applied -= themeApplied;
        Apply();
    }

    private static void OnIsNarrowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Grid grid) return;
        // Re-apply active stacking when narrow-ness flips.
        if (GetStack(grid) != StackOrder.None)
        {
            UpdateStack(grid);
        }
    }

    // === Stacking ===

    /// <summary>Line order for a grid whose children are rehoused into lines while
    /// the room is narrow. The layout before stacking is restored when the room
    /// widens again.</summary>
    public static readonly DependencyProperty StackProperty =
        DependencyProperty.RegisterAttached(
            "Stack",
            typeof(StackOrder),
            typeof(Reflow),
            new PropertyMetadata(StackOrder.None, OnStackChanged));

    /// <summary>The line order for this element. <see cref="StackOrder.None"/>
    /// leaves it flat.</summary>
    public static StackOrder GetStack(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (StackOrder)element.GetValue(StackProperty);
    }

    public static void SetStack(DependencyObject element, StackOrder value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(StackProperty, value);
    }

    private static void OnStackChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Grid grid) return;
        // Unsubscribe first — removing a handler that isn't present is a no-op.
        grid.LayoutUpdated -= Handler(grid, UpdateStack);
        // Handler returns the same cached delegate for this grid and action, so the removal above
        // takes out the earlier subscription and repeated Stack changes never leave two handlers
        // attached.
        grid.LayoutUpdated += Handler(grid, UpdateStack);
        UpdateStack(grid);
    }

    /// <summary>One cached handler per element and action, so subscribing again
    /// replaces the earlier subscription instead of adding a second one.</summary>
    private static EventHandler Handler<T>(this T element, Action<T> action) where T : FrameworkElement
    {
        // Keyed by the action delegate, so one element can hold separate handlers for UpdateStack,
        // KeepInRoom and ScaleColumns; the weak table lets the element be collected with its
        // handlers.
        var handlers = Handlers.GetValue(element, _ => new Dictionary<Delegate, EventHandler>());
        if (!handlers.TryGetValue(action, out var handler))
        {
            // The handler captures the element rather than reading the event sender, so it always
            // acts on the element it was created for.
            handler = (_, _) => action(element);
            handlers[action] = handler;
        }
        return handler;
    }

    private static void UpdateStack(Grid grid)
    {
        var active = GetIsNarrow(grid) && GetStack(grid) != StackOrder.None;

        var isStacked = Stacked.TryGetValue(grid, out var stored);
        // A stacked grid whose child count changed since capture is unstacked, because the
        // captured placements and the plan no longer match the children; it is restacked below on
        // the same pass when still narrow.
        if (isStacked && (!active || stored!.Children.Count != grid.Children.Count))
        {
            Unstack(grid, stored!);
            isStacked = false;
        }

        if (active && !isStacked && grid.Children.Count > 0)
        {
            StackGrid(grid);
        }
    }

    /// <summary>Capture the row/column layout and each child's row, column and spans
    /// (bindings included). Then rebuild the rows from the stack plan, collapse the
    /// columns the plan doesn't use and move each child to its planned cell. The
    /// caller guarantees non-empty children.</summary>
    private static void StackGrid(Grid grid)
    {
        var items = grid.Children.Cast<UIElement>().ToList();
        var state = new StackedGrid
        {
            Children = items.Select(c => (c,
                    (object?)Local(c, Grid.RowProperty),
                    (object?)Local(c, Grid.ColumnProperty),
                    (object?)Local(c, Grid.RowSpanProperty),
                    (object?)Local(c, Grid.ColumnSpanProperty)))
                .ToList(),
            Rows = grid.RowDefinitions.ToList(),
            Columns = grid.ColumnDefinitions
                .Select(c => (c,
                    (object?)Local(c, ColumnDefinition.WidthProperty),
                    (object?)Local(c, ColumnDefinition.MinWidthProperty),
                    (object?)Local(c, ColumnDefinition.MaxWidthProperty),
                    (object?)Local(c, DefinitionBase.SharedSizeGroupProperty)))
                .ToList(),
        };

        // At least one aisle is passed, so a grid without column definitions still plans its lines
        // against its single implicit column.
        var aisles = Math.Max(1, grid.ColumnDefinitions.Count);
        var plan = ReflowRules.Stack(
            items.Select(c => new GridCell(Grid.GetRow(c), Grid.GetColumn(c), Grid.GetRowSpan(c), Grid.GetColumnSpan(c))).ToList(),
            aisles,
            GetStack(grid));
        // Row heights are read before the rows are cleared, so plan rows that come from an old row
        // keep its height; rows without a source take one star.
        var previous = state.Rows.Select(r => r.Height).ToList();

        grid.RowDefinitions.Clear();
        foreach (var source in plan.RowSources)
            grid.RowDefinitions.Add(new RowDefinition { Height = source < previous.Count ? previous[source] : new GridLength(1, GridUnitType.Star) });
        // Columns the plan doesn't use collapse and drop their shared-size group and
        // limits; with a single-column plan, column 0 becomes one star column.
        for (var i = 0; i < grid.ColumnDefinitions.Count; i++)
        {
            var column = grid.ColumnDefinitions[i];
            // A single-column plan resets every column, column 0 included, so the lines span the
            // full width instead of being confined by the old first column's width or limits.
            if (i >= plan.Columns || plan.Columns <= 1)
            {
                column.SharedSizeGroup = null;
                column.MinWidth = 0;
                column.MaxWidth = double.PositiveInfinity;
                column.Width = i == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            }
        }
        for (var i = 0; i < items.Count; i++)
        {
            var cell = plan.Cells[i];
            Grid.SetRow(items[i], cell.Row);
            Grid.SetColumn(items[i], cell.Column);
            Grid.SetRowSpan(items[i], cell.RowSpan);
            Grid.SetColumnSpan(items[i], cell.ColumnSpan);
        }
        // The state is recorded last, after every child has moved, so UpdateStack treats the grid
        // as stacked only once the rewrite is done.
        Stacked.AddOrUpdate(grid, state);
    }

    /// <summary>Un-stack from the captured state. The rows are cleared and re-added.
    /// The column values and each child's row, column and spans are restored to
    /// their pre-stack values.</summary>
    private static void Unstack(Grid grid, StackedGrid state)
    {
        // The grid leaves the stacked table first, so a layout pass raised while restoring doesn't
        // see it as stacked with stale state.
        Stacked.Remove(grid);
        grid.RowDefinitions.Clear();
        // The captured RowDefinition objects are added back, not copies, so bindings and local
        // values on the rows return with them.
        foreach (var c in state.Rows) grid.RowDefinitions.Add(c);
        foreach (var (c, width, min, max, shared) in state.Columns)
        {
            Restore(c, ColumnDefinition.WidthProperty, width);
            Restore(c, ColumnDefinition.MinWidthProperty, min);
            Restore(c, ColumnDefinition.MaxWidthProperty, max);
            Restore(c, DefinitionBase.SharedSizeGroupProperty, shared);
        }
        foreach (var (c, row, col, rowSpan, colSpan) in state.Children)
        {
            Restore(c, Grid.RowProperty, row);
            Restore(c, Grid.ColumnProperty, col);
            Restore(c, Grid.RowSpanProperty, rowSpan);
            Restore(c, Grid.ColumnSpanProperty, colSpan);
        }
    }

    private static object? Local(DependencyObject d, DependencyProperty property)
    {
        // A binding is stored as its BindingBase rather than its expression, because an expression
        // can't be set again on a property; Restore rebinds it instead.
        return d.ReadLocalValue(property) is BindingExpressionBase expression
            ? expression.ParentBindingBase
            : d.ReadLocalValue(property);
    }

    private static void Restore(DependencyObject d, DependencyProperty property, object? local)
    {
        switch (local)
        {
            case BindingBase b: BindingOperations.SetBinding(d, property, b); break;
            // A value that was unset before stacking is cleared rather than set, so inherited,
            // styled or default values apply again.
            case var _ when local == DependencyProperty.UnsetValue: d.ClearValue(property); break;
            default: d.SetValue(property, local); break;
        }
    }

    /// <summary>The layout captured before stacking, reapplied after growing back wide: the
    /// cells' placements (bindings kept) and the grid's row/column definitions, which stacking
    /// rewrites.</summary>
    private sealed class StackedGrid
    {
        public required List<(UIElement Child, object? Row, object? Column, object? RowSpan, object? ColumnSpan)> Children { get; init; }
        public required List<RowDefinition> Rows { get; init; }
        public required List<(ColumnDefinition Column, object? Width, object? MinWidth, object? MaxWidth, object? SharedSizeGroup)> Columns { get; init; }
    }

    private static readonly ConditionalWeakTable<FrameworkElement, Dictionary<Delegate, EventHandler>> Handlers = new();
    private static readonly ConditionalWeakTable<Grid, StackedGrid> Stacked = new();

    // === Text widths scaled by the text factor ===

    /// <summary>
    /// Design text width, scaled by the text factor. On a ColumnDefinition it sets
    /// the column's Width. On an element it sets the Width, and the element's
    /// maximum width is kept within the room its parent can spare.
    /// </summary>
    public static readonly DependencyProperty TextWidthProperty =
        DependencyProperty.RegisterAttached("TextWidth", typeof(double), typeof(Reflow),
            new PropertyMetadata(0.0, OnTextWidthChanged));

    public static double GetTextWidth(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (double)element.GetValue(TextWidthProperty);
    }

    public static void SetTextWidth(DependencyObject element, double value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(TextWidthProperty, value);
    }

    /// <summary>
    /// Design maximum width, scaled by the text factor. It sets MaxWidth on a
    /// ColumnDefinition or an element.
    /// </summary>
    public static readonly DependencyProperty MaxTextWidthProperty =
        DependencyProperty.RegisterAttached("MaxTextWidth", typeof(double), typeof(Reflow),
            new PropertyMetadata(0.0, OnMaxTextWidthChanged));

    public static double GetMaxTextWidth(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (double)element.GetValue(MaxTextWidthProperty);
    }

    public static void SetMaxTextWidth(DependencyObject element, double value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(MaxTextWidthProperty, value);
    }

    /// <summary>
    /// Design line height for a TextBlock or Block, scaled by the text factor, so
    /// that line spacing keeps its proportion to text that grows with the factor.
    /// </summary>
    public static readonly DependencyProperty TextLineHeightProperty =
        DependencyProperty.RegisterAttached("TextLineHeight", typeof(double), typeof(Reflow),
            new PropertyMetadata(0.0, OnTextLineHeightChanged));

    public static double GetTextLineHeight(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (double)element.GetValue(TextLineHeightProperty);
    }

    public static void SetTextLineHeight(DependencyObject element, double value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(TextLineHeightProperty, value);
    }

    private static void OnTextWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var design = (double)e.NewValue;
        if (d is ColumnDefinition column)
        {
            // The design width is captured in the converter, so each later TextWidth change
            // replaces the binding with one that uses the new value.
            BindingOperations.SetBinding(column, ColumnDefinition.WidthProperty,
                TextFactorSource.Binding(factor => new GridLength(ReflowRules.TextWidth(design, factor))));
            return;
        }
        if (d is not FrameworkElement element) return;
        BindingOperations.SetBinding(element, FrameworkElement.WidthProperty,
            TextFactorSource.Binding(factor => ReflowRules.TextWidth(design, factor)));
        // The widened measure is a ceiling, not a size. When it's wider than the room
        // that's left, WPF squeezes the text onto one glyph per line. After each layout,
        // re-pin the ceiling to what the parent can spare.
        element.LayoutUpdated -= Handler(element, KeepInRoom);
        // The ceiling is re-pinned after every layout pass, because the parent's room changes with
        // resizing and reflow and no single event reports it.
        element.LayoutUpdated += Handler(element, KeepInRoom);
    }

    private static void OnMaxTextWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var design = (double)e.NewValue;
        if (d is ColumnDefinition column)
        {
            BindingOperations.SetBinding(column, ColumnDefinition.MaxWidthProperty,
                TextFactorSource.Binding(factor => ReflowRules.TextWidth(design, factor)));
            return;
        }
        if (d is not FrameworkElement element) return;
        BindingOperations.SetBinding(element, FrameworkElement.MaxWidthProperty,
            TextFactorSource.Binding(factor => ReflowRules.TextWidth(design, factor)));
    }

    private static void OnTextLineHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var design = (double)e.NewValue;
        var property = d switch
        {
            TextBlock => TextBlock.LineHeightProperty,
            Block => Block.LineHeightProperty,
            _ => null,
        };
        if (property is not null)
            BindingOperations.SetBinding(d, property,
                TextFactorSource.Binding(factor => ReflowRules.TextWidth(design, factor)));
    }

    /// <summary>
    /// Pins the wrap ceiling to the parent's measured room minus the element's own
    /// margins, in whole device pixels, because a sub-pixel change only invalidates
    /// layout again. The ceiling is released (infinity) when the element's column
    /// auto-sizes or a horizontal StackPanel hosts it. Nothing changes while the
    /// element is hidden or its parent is unmeasured.
    /// </summary>
    private static void KeepInRoom(FrameworkElement element)
    {
        // A hidden element or an unmeasured parent reports widths of 0, which would pin the
        // ceiling to 0 and collapse the text.
        if (!element.IsVisible || VisualTreeHelper.GetParent(element) is not FrameworkElement parent
            || parent.ActualWidth <= 0)
            return;
        double available;
        if (parent is Grid { ColumnDefinitions.Count: > 0 } grid)
        {
            // The column index is clamped to the last column, so a child placed past the defined
            // columns still reads a real column.
            var first = Math.Min(Grid.GetColumn(element), grid.ColumnDefinitions.Count - 1);
            var columns = grid.ColumnDefinitions.Skip(first).Take(Math.Max(1, Grid.GetColumnSpan(element))).ToList();
            // An auto-sized column grows to fit its content, so pinning the ceiling to its current
            // width would freeze it; the ceiling is released instead. With a column 200 and a span
            // of 2 over columns of 150 and 100, the room is 250.
            available = columns.Any(c => c.Width.IsAuto) ? double.PositiveInfinity : columns.Sum(c => c.ActualWidth);
        }
        else if (parent is StackPanel { Orientation: Orientation.Horizontal })
        {
            available = double.PositiveInfinity;
        }
        else
        {
            available = parent.ActualWidth;
        }
        var ceiling = double.IsPositiveInfinity(available) ? double.PositiveInfinity
            : Math.Max(0, Math.Floor(available - element.Margin.Left - element.Margin.Right));
        // The half-pixel tolerance stops a layout loop: setting MaxWidth invalidates layout, which
        // raises LayoutUpdated again, so only a change of at least one whole pixel is written. Two
        // infinities are skipped because their difference is not a number.
        if (Math.Abs(element.MaxWidth - ceiling) > 0.5 && (!double.IsPositiveInfinity(ceiling) || !double.IsPositiveInfinity(element.MaxWidth)))
            element.SetCurrentValue(FrameworkElement.MaxWidthProperty, ceiling);
    }

    // === Column scale for DataGrids ===

    /// <summary>
    /// Scales a DataGrid's absolute column widths by the text factor, with the
    /// factor held at 1 or more, and raises the minimum width of its star columns,
    /// so that cell text fits its columns.
    /// </summary>
    public static readonly DependencyProperty ScaleColumnsProperty =
        DependencyProperty.RegisterAttached(
            "ScaleColumns",
            typeof(bool),
            typeof(Reflow),
            new PropertyMetadata(false, OnScaleColumnsChanged));

    public static bool GetScaleColumns(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(ScaleColumnsProperty);
    }

    public static void SetScaleColumns(DependencyObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(ScaleColumnsProperty, value);
    }

    private static void OnScaleColumnsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid || e.NewValue is not bool wanted || !wanted)
        {
            return;
        }
        grid.LayoutUpdated -= Handler(grid, ScaleColumns);
        grid.LayoutUpdated += Handler(grid, ScaleColumns);
        ScaleColumns(grid);
    }

    // Each column's design width and minimum width are captured the first time it
    // is scaled, so later rescaling always starts from the originals.
    private static readonly ConditionalWeakTable<DataGridColumn, Tuple<DataGridLength, double>> DesignColumns = new();

    // The factor each grid's columns were last scaled for, so layout passes under an
    // unchanged factor leave the columns alone.
    private static readonly ConditionalWeakTable<DataGrid, StrongBox<double>> ScaledAt = new();

    private static void ScaleColumns(DataGrid grid)
    {
        // The factor is held at 1 or more, so smaller text never shrinks columns below their
        // design widths.
        var factor = Math.Max(1, TextFactorSource.Current.Factor);
        var last = ScaledAt.GetValue(grid, static _ => new StrongBox<double>(0));
        // A factor within 0.0001 of the last one scaled leaves the columns alone, so the
        // LayoutUpdated handler does no work on passes where the text size hasn't changed. The box
        // starts at 0, which no held factor of 1 or more can match, so the first call always
        // scales.
        if (grid.Columns.Count == 0 || Math.Abs(last.Value - factor) < 0.0001)
            return;
        last.Value = factor;
        foreach (var column in grid.Columns)
        {
            // The design width and minimum are captured once per column and never overwritten, so
            // a factor moving from 1.5 to 1.2 scales the originals rather than compounding on 1.5.
            var design = DesignColumns.GetValue(column, c => Tuple.Create(c.Width, c.MinWidth));
            if (design.Item1.IsAbsolute)
            {
                var text = ReflowRules.TextWidth(design.Item1.Value, factor);
                // The minimum is raised to the scaled width so the user can't drag an absolute
                // column narrower than its scaled text.
                column.MinWidth = Math.Max(design.Item2, text);
                column.Width = new DataGridLength(text);
            }
            else if (design.Item1.IsStar)
            {
                // A star column's minimum is floored at StarColumnMinWidth, scaled by the
                // factor, so the column doesn't wrap its text to a few characters.
                column.MinWidth = ReflowRules.TextWidth(Math.Max(design.Item2, StarColumnMinWidth), factor);
            }
        }
    }
}

/// <summary>
/// Observes the global text-size factor. Bindings created through
/// <see cref="Binding"/>, which the attached properties of <see cref="Reflow"/> use,
/// re-evaluate when the factor changes. This includes targets such as a
/// ColumnDefinition's Width and MaxWidth.
/// </summary>
public sealed class TextFactorSource : INotifyPropertyChanged
{
    public static TextFactorSource Current { get; } = new();

    public double Factor { get; private set; } = 1;

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void Set(double factor)
    {
        // Changes within 0.0001 are ignored, so no bindings re-evaluate when the factor hasn't
        // really moved.
        if (Math.Abs(factor - Factor) <= 0.0001) return;
        Factor = factor;
        PropertyChanged?.Invoke(this, new(nameof(Factor)));
    }

    internal static System.Windows.Data.Binding Binding(Func<double, object> convert) =>
        new(nameof(Factor))
        {
            Source = Current,
            Mode = System.Windows.Data.BindingMode.OneWay,
            Converter = new FactorConverter(convert),
        };

    private sealed class FactorConverter(Func<double, object> convert) : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            convert(value is double factor ? factor : 1);

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            throw new NotSupportedException();
    }
}

/// <summary>
/// Applies <see cref="Template"/> to string items only. Every other item gets
/// the default template.
/// </summary>
public sealed class TextOnlyTemplateSelector : DataTemplateSelector
{
    public DataTemplate? Template { get; set; }

    public override DataTemplate? SelectTemplate(object? item, DependencyObject container) =>
        item is not string ? null : Template;
}
