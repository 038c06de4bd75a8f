using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using JalmeTia.App.Infrastructure;
using JalmeTia.ViewModels.Display;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Sale;

namespace JalmeTia.App;

public partial class MainWindow : Window
{
    private readonly SaleViewModel _sale;
    private bool _quitConfirmed;
    private bool _viewerShown;
    private bool _signInShown;
    private readonly ItemsPanelTemplate _wideRailPanel;
    private readonly Dictionary<DataGridColumn, (double Preferred, double Least)> _columnWidths = new();

    /// <summary>The least width the Description column needs in the wide layout.</summary>
    private const double DescriptionLeast = 120;

    /// <summary>The box's text as it stands once the selection is replaced.</summary>
    private static string Kept(TextBox box) => box.Text.Remove(box.SelectionStart, box.SelectionLength);

    /// <summary>A minus sign is allowed only at the start of the quantity.</summary>
    private bool MinusAtStart(TextBox box) => ReferenceEquals(box, QuantityBox) && box.SelectionStart == 0;

    public MainWindow(SaleViewModel sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        InitializeComponent();

        Title = WindowTitles.For("GT-Mall-Manager - Sales Register");
        if (WindowTitles.Demo) ShowDemoWatermark(sale.WatermarkWord);
        if (sale.DemoBanner.Length > 0) ShowDemoBanner(sale.DemoBanner);

        _sale = sale;
        _viewerShown = sale.IsViewer;
        _signInShown = sale.IsSignInWaiting;
        DataContext = sale;
        sale.FocusRequested += (_, field) => FocusField(field);
        sale.Hold.CopyRequested += (_, code) => CopyToClipboard(code);
        sale.Hold.StartedOver += (_, _) => CloseConfirmed();
        sale.StartedOver += (_, _) => CloseConfirmed();
        sale.QuitRequested += (_, _) => CloseConfirmed();
        sale.UpdateRestarting += (_, _) => CloseConfirmed();
        sale.SampleModeRequested += (_, _) => CloseConfirmed();

        sale.PropertyChanged += OnSalePropertyChanged;

        // Remember which entry field has the focus.
        EntryRow.AddHandler(Keyboard.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(
            (_, e) =>
            {
                // Only elements tagged with an entry field update the remembered field; handled
                // events are included so that focus moves taken by controls are still seen.
                if (e.NewFocus is FrameworkElement { Tag: EntryField field })
                    sale.FocusedField = field;
            }), handledEventsToo: true);
        ApplyLineFields();

        PreviewKeyDown += OnPreviewKeyDown;
        // Ctrl+L locks the register from any open dialog except the lock and PIN dialogs themselves.
        EventManager.RegisterClassHandler(typeof(Views.DialogWindow),
            PreviewKeyDownEvent, new KeyEventHandler((w, e) =>
            {
                if (e.Handled || e.Key != Key.L || Keyboard.Modifiers != ModifierKeys.Control) return;
                // The lock shortcut applies only to dialogs that are not themselves the lock or
                // PIN dialog, and only while locking is allowed.
                if (w is not Views.DialogWindow { DataContext: not LockViewModel
                                                             and not JalmeTia.ViewModels.Security.PinDialogViewModel }
                    || !sale.LockCommand.CanExecute(null)) return;
                e.Handled = true;
                sale.LockCommand.Execute(null);
            }));
        // Text is blocked entirely while a lock, pause, sign-in or view-only screen is up.
        PreviewTextInput += (_, e) => e.Handled |= sale.IsLocked || sale.IsPaused || sale.IsSignInWaiting || sale.IsViewer;
        // Control characters arrive as text input too and would otherwise reach the boxes.
        PreviewTextInput += (_, e) => e.Handled |= e.Text.Any(char.IsControl);   // Tab, Return, Esc; Space is ordinary text
        PreviewTextInput += (_, e) =>
        {
            if (!e.Handled && e.Text is "$" or "%"
                && Keyboard.FocusedElement is TextBox { Tag: EntryField field }
                && field != EntryField.Description)
            {
                e.Handled = true;
                sale.SetDiscountKind(e.Text == "$");
                // $ or % picks the discount kind instead of being typed.
                if (ReferenceEquals(Keyboard.FocusedElement, DiscountBox)) DiscountBox.CaretIndex = DiscountBox.Text.Length;
            }
        };
        // Each numeric entry takes only the characters its value allows; the quantity may start with a minus.
        foreach (var (box, point) in new[] { (QuantityBox, false), (PriceBox, true), (DiscountBox, true) })
        {
            box.PreviewTextInput += (_, e) =>
            {
                // The keystroke is refused whenever filtering would change it, so a character
                // passes only if the filter keeps it whole given the text that remains after the
                // selection is replaced.
                if (!e.Handled && EntryCharacters.Filter(e.Text, Kept(box), point, MinusAtStart(box)) != e.Text)
                    e.Handled = true;
            };
            DataObject.AddPastingHandler(box, (_, e) =>
            {
                // The default paste is always cancelled; the clipboard text is filtered and
                // inserted by hand below, or dropped when it is not Unicode text.
                e.CancelCommand();
                if (e.DataObject.GetData(DataFormats.UnicodeText) is not string text) return;
                // A pasted discount that contains $ or % sets the discount kind, with $ winning
                // when both appear; the filter then drops the signs themselves.
                if (ReferenceEquals(box, DiscountBox) && (text.Contains('$', StringComparison.Ordinal) || text.Contains('%', StringComparison.Ordinal)))
                    sale.SetDiscountKind(text.Contains('$', StringComparison.Ordinal));
                // The filtered text replaces the selection; the caret goes after it.
                box.SelectedText = EntryCharacters.Filter(text, Kept(box), point, MinusAtStart(box));
                // After the selected text is set, the inserted text is still selected, so the
                // caret is moved to its end and the selection is cleared.
                box.CaretIndex = box.SelectionStart + box.SelectionLength;
                box.SelectionLength = 0;
            });
        }
        // The wide layout's rail panel and each column's designed widths, restored when the layout widens again.
        _wideRailPanel = Rail.ItemsPanel;
        foreach (var column in LinesGrid.Columns)
            _columnWidths[column] = (column.Width.IsStar ? 0 : column.Width.Value, column.MinWidth);

        // Ctrl+wheel changes the text size.
        PreviewMouseWheel += (_, e) =>
        {
            if (Keyboard.Modifiers != ModifierKeys.Control || e.Delta == 0) return;
            e.Handled = true;
            sale.TextSizeByWheel(e.Delta > 0);
        };
        // In the narrow layout a wheel the grid cannot use any more scrolls the page instead.
        LinesGrid.PreviewMouseWheel += (_, e) =>
        {
            if (!_sale.Display.IsNarrow || e.Handled) return;
            var inner = FindScroller(LinesGrid);
            // The page scrolls only when the grid is already at its edge in the wheel's direction:
            // at the bottom when scrolling down (negative delta), at the top when scrolling up.
            if (inner is null || (e.Delta < 0 ? inner.VerticalOffset < inner.ScrollableHeight : inner.VerticalOffset > 0)) return;
            e.Handled = true;
            // The delta is subtracted because a positive delta means a wheel turn upward, which
            // should move the page toward the top.
            RootScroll.ScrollToVerticalOffset(RootScroll.VerticalOffset - e.Delta);
        };
        ZoomHost.SizeChanged += (_, e) =>
        {
            sale.Display.SetAvailableSize(e.NewSize.Width, e.NewSize.Height);
            FitReflow();
        };
        sale.Display.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DisplayViewModel.Scale)) ApplyScale(sale.Display.Scale);
            else if (e.PropertyName == nameof(DisplayViewModel.Layout)) ApplyLayout();
        };
        ThemeManager.Applied += (_, _) => ApplyLayout();
        ApplyLayout();
        ApplyScale(sale.Display.Scale);

        new AutoFillField(DealerBox, sale.DealerTyping, sale.AcceptDealerSuggestion);
        new AutoFillField(TypeBox, sale.TypeTyping, sale.AcceptTypeSuggestion);
        DealerList.Picked += (_, picked) =>
        {
            sale.DealerTyping.Highlight(picked);
            sale.AcceptDealerSuggestion();
            FocusField(sale.AfterVendor);
        };
        TypeList.Picked += (_, picked) =>
        {
            sale.TypeTyping.Highlight(picked);
            sale.AcceptTypeSuggestion();
            FocusField(EntryField.Description);
        };

        Loaded += (_, _) =>
        {
            if (sale.IsPaused) PausedPanel.Focus();
            else if (sale.IsSignInWaiting) SignInPanel.Focus();
            else if (sale.IsViewer) ViewerPanel.Focus();
            else FocusField(EntryField.Dealer);
        };
    }

    /// <summary>Scales the whole page and refits it to the window.</summary>
    public void ApplyScale(double scale)
    {
        Root.LayoutTransform = new ScaleTransform(scale, scale);
        FitReflow();
    }

    private static ScrollViewer? FindScroller(DependencyObject element)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
        {
            var child = VisualTreeHelper.GetChild(element, i);
            if (child is ScrollViewer found) return found;
            if (FindScroller(child) is { } deeper) return deeper;
        }
        return null;
    }

    /// <summary>The two shapes of the sale page: wide with the rail at the side, narrow with everything stacked.</summary>
    private void ApplyLayout()
    {
        var narrow = _sale.Display.IsNarrow;
        var text = ThemeManager.TextFactor;
        Reflow.SetIsNarrow(Root, narrow);

        if (narrow)
        {
            RailGapColumn.Width = new GridLength(0);
            RailColumn.Width = new GridLength(0);
        }
        else
        {
            RailGapColumn.Width = new GridLength(12);
            RailColumn.SetResourceReference(ColumnDefinition.WidthProperty, "Size.RailColumn");
        }
        if (narrow)
        {
            TotalsColumn.Width = new GridLength(0);
            TopRailColumn.Width = new GridLength(Math.Round(260 * text));
        }
        else
        {
            TotalsColumn.SetResourceReference(ColumnDefinition.WidthProperty, "Size.TotalsColumn");
            TopRailColumn.SetResourceReference(ColumnDefinition.WidthProperty, "Size.RailColumn");
        }

        // Narrow: the totals sit below the customer instead of beside it.
        Grid.SetRow(TotalsBlock, narrow ? 1 : 0);
        Grid.SetColumn(TotalsBlock, narrow ? 0 : 1);
        Grid.SetColumnSpan(TotalsBlock, narrow ? 4 : 1);
        TotalsBlock.Margin = new Thickness(0, narrow ? 12 : 0, 0, 0);
        CustomerBlock.Margin = new Thickness(0, 0, narrow ? 0 : 16, 0);

        EntrySpacer.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;

        // The entry fields scale with the text size.
        EntryRow.WidthFactor = text;

        PostIndicator.Margin = new Thickness(narrow ? 0 : 36, 0, 0, 8);
        // The last child is left out so that it fills the remaining space.
        foreach (var button in PostIndicator.Children.OfType<UIElement>().SkipLast(1))
            DockPanel.SetDock(button, narrow ? Dock.Top : Dock.Left);

        // Narrow: measured columns scale their widths with the text size; the Description column takes the rest.
        foreach (var (column, (preferred, least)) in _columnWidths)
        {
            if (preferred > 0)
            {
                // In narrow mode a fixed column's width is its designed width times the text
                // factor; for example 90 × 1.25 rounds to 113, and the designed minimum still
                // holds as a floor.
                column.MinWidth = narrow ? Math.Max(least, Math.Round(preferred * text)) : least;
                column.Width = new DataGridLength(narrow ? Math.Round(preferred * text) : preferred);
            }
            else
            {
                // The star column, Description, gets at least 200 (or its designed minimum, if
                // that is larger) times the text factor in narrow mode.
                column.MinWidth = narrow ? Math.Round(Math.Max(least, 200) * text) : least;
                column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            }
        }
        if (!narrow)
        {
            var grid = FindScroller(LinesGrid);
            grid?.ScrollToHorizontalOffset(0);
        }
        Grid.SetRow(Rail, narrow ? 4 : 1);
        Grid.SetRowSpan(Rail, narrow ? 1 : 3);
        Grid.SetColumn(Rail, narrow ? 0 : 2);
        Grid.SetColumnSpan(Rail, narrow ? 3 : 1);
        Rail.Margin = new Thickness(0, narrow ? 12 : 0, 0, 0);
        // The wide layout gets back the panel template it had at construction, since only the
        // narrow one is kept as a named resource.
        Rail.ItemsPanel = narrow ? (ItemsPanelTemplate)Rail.Resources["RailRowsPanel"] : _wideRailPanel;
        Grid.SetIsSharedSizeScope(Rail, false);
        // Turning the shared size scope off and then on again is what makes the rail's shared
        // sizes get recalculated after the panel swap; setting it to true alone changes nothing,
        // because it is already true.
        Grid.SetIsSharedSizeScope(Rail, true);     // clear-then-set makes the shared sizes recalculate

        RootScroll.VerticalScrollBarVisibility = narrow ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        RootScroll.HorizontalScrollBarVisibility = narrow ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;

        // Narrow leaves room on the right for the page's vertical scroll bar.
        Root.Margin = new Thickness(16, 12, narrow ? 28 : 16, 8);
        FitReflow();
    }

    /// <summary>In the narrow layout the scaled page fills the zoom host: width down to the layout's minimum,
    /// height down to the viewport, recomputed on every resize and scale.</summary>
    private void FitReflow()
    {
        if (!_sale.Display.IsNarrow)
        {
            Root.ClearValue(FrameworkElement.WidthProperty);
            Root.ClearValue(FrameworkElement.MinHeightProperty);
            LinesGrid.ClearValue(FrameworkElement.MinHeightProperty);
            LinesGrid.ClearValue(FrameworkElement.MaxHeightProperty);
            return;
        }
        // A scale of zero or below is treated as 1 so that the divisions below cannot divide by
        // zero.
        var scale = _sale.Display.Scale > 0 ? _sale.Display.Scale : 1;
        var text = ThemeManager.TextFactor;
        var viewportWidth = ZoomHost.ActualWidth / scale;
        var viewportHeight = ZoomHost.ActualHeight / scale;
        var width = viewportWidth;
        var margin = Root.Margin;
        // The width is the viewport minus the horizontal margins, but never below the narrow
        // layout's minimum for the current text factor, so a small window scrolls sideways instead
        // of squeezing the page.
        Root.Width = Math.Max(Math.Max(0, width - margin.Left - margin.Right),
            DisplayScale.NarrowMinWidthFor(text) - margin.Left - margin.Right);
        Root.MinHeight = Math.Max(0, viewportHeight - margin.Top - margin.Bottom);
        // At least five scaled rows of 36, at most 60% of the viewport height.
        LinesGrid.MinHeight = Math.Round(36 * text * 5);
        // The maximum never drops below the minimum, so on a short viewport the grid keeps its
        // five rows and the page scrolls.
        LinesGrid.MaxHeight = Math.Max(LinesGrid.MinHeight, Math.Round(viewportHeight * 0.6));
    }

    /// <summary>Takes the zoom host out of this window so the caller can place it in another.</summary>
    public FrameworkElement DetachContent()
    {
        var host = ZoomHost;
        // Content is cleared first so the host can be removed from its parent and moved elsewhere;
        // the data context is set on the host itself because it no longer inherits it from this
        // window.
        Content = null;
        (host.Parent as Panel)?.Children.Remove(host);
        host.DataContext = _sale;
        return host;
    }

    /// <summary>Return and Tab in the entry fields, then the sale's shortcuts and the standing screens.</summary>
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.None
            && !_sale.IsPaymentMode && !_sale.IsLocked && !_sale.IsPaused && !_sale.IsSignInWaiting && !_sale.IsViewer
            && Keyboard.FocusedElement is FrameworkElement { Tag: EntryField field })
        {
            _sale.EnterCommand.Execute(field);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None
            && !_sale.IsPaymentMode && !_sale.IsLocked && !_sale.IsPaused && !_sale.IsSignInWaiting && !_sale.IsViewer
            && Keyboard.FocusedElement is FrameworkElement { Tag: EntryField guideField }
            && _sale.TabIsTaken(guideField))
        {
            _sale.TabCommand.Execute(guideField);
            e.Handled = true;
            return;
        }

        e.Handled = Shortcuts.Dispatch(e, _sale.ActiveShortcuts);

        if (_sale.IsLocked && !e.Handled)
        {
            // A locked register swallows every key the shortcuts did not take.
            e.Handled = true;          // nothing reads or changes underneath
            UnlockButton.Focus();      // any fallthrough key lands on the one offered control
        }

        // While the sign-in screen waits, any key press nothing else handled is passed to it;
        // Tab and the modifier keys on their own do not count.
        var waitingToBegin = _sale.IsSignInWaiting && !e.Handled && _sale.LandingPin is null;
        // Tab and the bare modifier keys do not start sign-in, so pressing Shift or moving focus
        // leaves the waiting screen alone.
        if (waitingToBegin && e.Key is (Key.Tab or Key.LWin or Key.RWin
               or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl
               or Key.LeftAlt or Key.RightAlt or Key.System))
            waitingToBegin = false;
        if (waitingToBegin && _sale.LandingAnyKey())
        {
            e.Handled = true;
            return;
        }

        // Pause, sign-in and the viewer are standing screens: swallow what no one chose, only Tab still moves focus.
        if ((_sale.IsPaused || _sale.IsSignInWaiting || _sale.IsViewer)
            && !e.Handled && e.Key != Key.Tab)
            e.Handled = true;
    }

    private void OnSalePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(SaleViewModel.TypeShown)
            or nameof(SaleViewModel.DealerFieldShown)
            or nameof(SaleViewModel.DealerFieldLabel)
            or nameof(SaleViewModel.InventoryNumberShown)
            or nameof(SaleViewModel.DiscountShown) or nameof(SaleViewModel.DiscountEditable))
            ApplyLineFields();

        if (e.PropertyName == nameof(SaleViewModel.SelectedLine) && _sale.SelectedLine is { } line)
            LinesGrid.ScrollIntoView(line);

        if (e.PropertyName == nameof(SaleViewModel.IsPaused) && _sale.IsPaused)
            Dispatcher.BeginInvoke(() => PausedPanel.Focus(), System.Windows.Threading.DispatcherPriority.Input);
        if (e.PropertyName == nameof(SaleViewModel.IsSignInWaiting))
        {
            var shown = _sale.IsSignInWaiting;
            // Focus moves only on a real change, so repeated notifications with the same value do
            // nothing.
            if (shown != _signInShown)
            {
                _signInShown = shown;
                if (shown) Dispatcher.BeginInvoke(() => SignInPanel.Focus(), System.Windows.Threading.DispatcherPriority.Input);
                else FocusField(EntryField.Dealer);
            }
        }
        if (e.PropertyName == nameof(SaleViewModel.IsViewer))
        {
            var shownBefore = _viewerShown;
            _viewerShown = _sale.IsViewer;
            if (_sale.IsViewer && !_sale.IsLocked && !_sale.IsPaused && !_sale.IsSignInWaiting)
                Dispatcher.BeginInvoke(() => ViewerPanel.Focus(), System.Windows.Threading.DispatcherPriority.Input);
            else if (shownBefore && !_sale.IsViewer)
                FocusField(EntryField.Dealer);      // the viewer's way out: back to the sale, focus on the first entry field
        }
        if (e.PropertyName == nameof(SaleViewModel.IsLocked) && _sale.IsLocked)
            Dispatcher.BeginInvoke(() => UnlockButton.Focus(), System.Windows.Threading.DispatcherPriority.Input);
        if (e.PropertyName == nameof(SaleViewModel.IsPaymentMode))
        {
            if (_sale.IsPaymentMode)
                Dispatcher.BeginInvoke(PaymentPanel.FocusFirstField, System.Windows.Threading.DispatcherPriority.Input);
            else FocusField(EntryField.Dealer);
        }
    }

    /// <summary>The display size menu: zoom in or out, or pick one of the sizes.</summary>
    private void DisplaySizeButton_Click(object sender, RoutedEventArgs e)
    {
        var display = _sale.Display;
        var menu = new ContextMenu { PlacementTarget = DisplaySizeButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        menu.Items.Add(new MenuItem { Header = "Bigger", InputGestureText = "Ctrl +", Command = display.ZoomInCommand });
        menu.Items.Add(new MenuItem { Header = "Smaller", InputGestureText = "Ctrl -", Command = display.ZoomOutCommand });
        menu.Items.Add(new Separator());
        foreach (var choice in display.Choices)
            menu.Items.Add(new MenuItem { Header = choice.Label, Command = choice.SelectCommand, IsChecked = choice.IsSelected });
        menu.IsOpen = true;
    }

    /// <summary>The text size menu: bigger or smaller, or pick one of the sizes.</summary>
    private void TextSizeButton_Click(object sender, RoutedEventArgs e)
    {
        var display = _sale.Display;
        var menu = new ContextMenu { PlacementTarget = TextSizeButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        menu.Items.Add(new MenuItem { Header = "Text bigger", InputGestureText = "Alt +", Command = display.TextBiggerCommand });
        menu.Items.Add(new MenuItem { Header = "Text smaller", InputGestureText = "Alt -", Command = display.TextSmallerCommand });
        menu.Items.Add(new Separator());
        foreach (var choice in display.TextSizeChoices)
            menu.Items.Add(new MenuItem { Header = choice.Label, Command = choice.SelectCommand, IsChecked = choice.IsSelected });
        menu.IsOpen = true;
    }

    /// <summary>A style that dims whatever carries it.</summary>
    private static Style DimmedStyle(Type target, Style? basedOn)
    {
        var style = new Style(target, basedOn);
        style.Setters.Add(new Setter(OpacityProperty, 0.5));
        return style;
    }

    /// <summary>Shows or hides the optional entry fields together with their grid columns.</summary>
    private void ApplyLineFields()
    {
        var typeVisibility = _sale.TypeShown ? Visibility.Visible : Visibility.Collapsed;
        var vendorVisibility = _sale.DealerFieldShown ? Visibility.Visible : Visibility.Collapsed;
        var inventoryVisibility = _sale.InventoryNumberShown ? Visibility.Visible : Visibility.Collapsed;
        InventoryField.Visibility = InventoryColumn.Visibility = inventoryVisibility;
        TypeField.Visibility = TypeColumn.Visibility = typeVisibility;
        DealerFieldField.Visibility = DealerFieldColumn.Visibility = vendorVisibility;
        DealerFieldColumn.Header = _sale.DealerFieldLabel;   // the column header follows the field's label
        DiscountField.Visibility = DiscountColumn.Visibility = _sale.DiscountShown ? Visibility.Visible : Visibility.Collapsed;
        // A discount that cannot be edited stays visible but dimmed.
        if (_sale.DiscountEditable)
        {
            DiscountColumn.ClearValue(DataGridColumn.CellStyleProperty);
            DiscountColumn.ClearValue(DataGridColumn.HeaderStyleProperty);
        }
        else
        {
            var headerType = typeof(System.Windows.Controls.Primitives.DataGridColumnHeader);
            // The dimmed style is built on the grid's own cell style, or on the theme's default,
            // so dimming keeps the rest of the look.
            DiscountColumn.CellStyle = DimmedStyle(typeof(DataGridCell), LinesGrid.CellStyle ?? TryFindResource(typeof(DataGridCell)) as Style);
            DiscountColumn.HeaderStyle = DimmedStyle(headerType, LinesGrid.ColumnHeaderStyle ?? TryFindResource(headerType) as Style);
        }
        // A change in which fields are shown changes how wide the wide layout must be.
        _sale.Display.SetWideMinWidth(WideMinWidth());
    }

    /// <summary>The width below which the wide layout no longer fits: the entry row or the visible columns with
    /// the Description column's least width, whichever is wider, plus the page margins, the gutter and the rail.</summary>
    private double WideMinWidth()
    {
        var entryLine = EntryRow.Children.OfType<UIElement>()
            .Where(c => ReferenceEquals(c, EntrySpacer) || c.Visibility != Visibility.Collapsed)
            .Sum(c => FieldFlowPanel.GetIsStretch(c) ? EntryRow.StretchMinWidth : FieldFlowPanel.GetFieldWidth(c));
        var lines = LinesGrid.Columns.Where(c => c.Visibility == Visibility.Visible)
            .Sum(c => _columnWidths.TryGetValue(c, out var widths) ? widths.Preferred : c.Width.IsStar ? 0 : c.Width.Value) + DescriptionLeast;
        // 12 is the rail gap column; 236 is taken as the rail's width.
        return Math.Max(entryLine, lines) + Root.Margin.Left + Root.Margin.Right + 12 + 236;   // the gutter and the rail
    }

    /// <summary>A banner across the top of the window for demo mode.</summary>
    private void ShowDemoBanner(string text)
    {
        var label = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.Bold,
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "CautionBrush");
        label.SetResourceReference(TextBlock.FontSizeProperty, "Type.Small");
        var banner = new Border
        {
            Child = label,
            BorderThickness = new Thickness(0, 0, 0, 3),
            Padding = new Thickness(16, 6, 16, 6),
        };
        banner.SetResourceReference(Border.BorderBrushProperty, "CautionBrush");
        banner.SetResourceReference(Border.BackgroundProperty, "ShellBackgroundBrush");
        AutomationProperties.SetName(banner, text);
        AutomationProperties.SetLiveSetting(banner, AutomationLiveSetting.Polite);

        // The window's existing content is taken out and put back under a dock panel with the
        // banner on top; WPF will not reparent an element while it is still the window's content,
        // so it has to be cleared first.
        var content = (UIElement)Content!;
        Content = null;
        DockPanel.SetDock(banner, Dock.Top);
        Content = new DockPanel { LastChildFill = true, Children = { banner, content } };
    }

    /// <summary>Demo mode: a faint word fitted behind the line grid, resized along with the grid.</summary>
    private void ShowDemoWatermark(string text)
    {
        var letters = new TextBlock
        {
            Text = text,
            FontWeight = FontWeights.Black,                  // heavier than Bold
            FontSize = 200,
            Opacity = 0.12,
        };
        letters.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        var fit = new Viewbox { Child = letters };
        var canvas = new Grid { Children = { fit } };
        canvas.SetResourceReference(Panel.BackgroundProperty, "SurfaceBrush");

        void Fit()
        {
            // The size never falls below 1, so the watermark is never given a zero size before the
            // grid has been laid out.
            canvas.Width = Math.Max(1, LinesGrid.ActualWidth);
            canvas.Height = Math.Max(1, LinesGrid.ActualHeight);
            // The word sits inset from the grid's edges.
            fit.Margin = new Thickness(canvas.Width * 0.12, canvas.Height * 0.15, canvas.Width * 0.12, canvas.Height * 0.15);
        }
        Fit();
        LinesGrid.SizeChanged += (_, _) => Fit();

        LinesGrid.Background = new VisualBrush(canvas)
        {
            Stretch = Stretch.None,
            AlignmentX = AlignmentX.Left,                      // the canvas is sized to the grid by hand above
            AlignmentY = AlignmentY.Top,
        };
        // Grid lines and cell backgrounds go transparent so the watermark shows through.
        LinesGrid.Resources["LineBrush"] = Brushes.Transparent;
        LinesGrid.Resources["SurfaceBrush"] = Brushes.Transparent;
        AutomationProperties.SetHelpText(LinesGrid, "Demo mode: nothing rung up here is a real sale.");
    }

    /// <summary>After every action the cursor is put in a sensible place.</summary>
    private void FocusField(EntryField field)
    {
        var box = field switch
        {
            EntryField.InventoryNumber => InventoryBox,
            EntryField.Type => TypeBox,
            EntryField.DealerField => DealerFieldBox,
            EntryField.Description => DescriptionBox,
            EntryField.Quantity => QuantityBox,
            EntryField.Price => PriceBox,
            EntryField.Discount => _sale.DiscountEditable ? DiscountBox : PriceBox,  // no discount, no field to be in
            _ => DealerBox
        };
        // A standing screen (lock, pause, sign-in, viewer) keeps the focus on its own control.
        Dispatcher.BeginInvoke(() =>
        {
            if (_sale.IsLocked) UnlockButton.Focus();
            else if (_sale.IsPaused) PausedPanel.Focus();
            else if (_sale.IsSignInWaiting) SignInPanel.Focus();
            else if (_sale.IsViewer) ViewerPanel.Focus();
            else { box.Focus(); box.SelectAll(); }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Copying a code touches only the clipboard: no focus, no selection, no prompt.</summary>
    private static void CopyToClipboard(string text)
    {
        try { Clipboard.SetText(text); }
        catch (ExternalException) { }       // another program holds the clipboard: the copy is skipped
    }

    /// <summary>
    /// The close is posted rather than run at once, so it happens after the handler that requested
    /// it has returned.
    /// </summary>
    private void CloseSoon() => Dispatcher.BeginInvoke(Close, System.Windows.Threading.DispatcherPriority.Normal);

    /// <summary>Closes without asking again: the quit has already been decided.</summary>
    private void CloseConfirmed()
    {
        _quitConfirmed = true;
        CloseSoon();
    }

    /// <summary>Closing the window is Quit: confirmation first, and only a confirmed one closes.</summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // An unconfirmed close is cancelled and turned into the Quit command, which comes back
        // through CloseConfirmed once the quit is decided.
        if (!_quitConfirmed)
        {
            e.Cancel = true;
            if (_sale.QuitCommand.CanExecute(null)) _sale.QuitCommand.Execute(null);
        }
        base.OnClosing(e);
    }
}
