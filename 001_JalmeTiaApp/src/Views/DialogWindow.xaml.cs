using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalmeTia.App.Infrastructure;
using JalmeTia.ViewModels.Display;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Help;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Settings;

namespace JalmeTia.App.Views;

/// <summary>One modal window for every dialog ViewModel (Section 6.6). Dialogs are centered in their
/// owner, or on screen when they have none.</summary>
public partial class DialogWindow
{
    private readonly DialogViewModel _dialog;
    private bool _modal;

    // Tag of the Settings search box, which the window singles out when aiming focus or keys at it.
    private const string SettingsSearchTag = "settings-search";

    public DialogWindow(DialogViewModel dialog, double scale = 1, Window? owner = null, Size? room = null)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        InitializeComponent();
        _dialog = dialog;
        DataContext = dialog;
        Owner = owner;
        if (owner is null) { WindowStartupLocation = WindowStartupLocation.CenterScreen; ShowInTaskbar = true; }

        // Font scaling is applied to the content as a layout transform.
        ((FrameworkElement)Content).LayoutTransform = new ScaleTransform(scale, scale);

        // The room the dialog gets: the owner's size, else the given room, else the work area.
        var roomGiven = owner is { ActualWidth: > 0, ActualHeight: > 0 }
            ? new Size(owner.ActualWidth, owner.ActualHeight)
            : room ?? new Size(SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);

        var size = DialogLayout.For(dialog, scale, ThemeManager.TextFactor, roomGiven.Width, roomGiven.Height);
        // A dimension given as NaN is left to the content; the others are set.
        var content = (FrameworkElement)Content;
        // A NaN dimension keeps the window's current value, and SizeToContent below takes over
        // that dimension.
        Width = double.IsNaN(size.Width) ? Width : size.Width;
        Height = double.IsNaN(size.Height) ? Height : size.Height;
        MaxWidth = size.MaxWidth;
        MaxHeight = size.MaxHeight;
        // The minimum width never exceeds the maximum the dialog is given.
        MinWidth = Math.Max(MinWidth, Math.Min(size.MinWidth, size.MaxWidth));
        MinHeight = size.MinHeight;
        SizeToContent = double.IsNaN(size.Width)
            ? (double.IsNaN(size.Height) ? SizeToContent.WidthAndHeight : SizeToContent.Width)
            : (double.IsNaN(size.Height) ? SizeToContent.Height : SizeToContent.Manual);
        if (!size.Resizable) ResizeMode = ResizeMode.NoResize;
        // Fit-to-content dialogs get their narrow state at once; fixed ones get the width below
        // which they reflow (Section 6.4).
        if (size.FitsContent) Reflow.SetIsNarrow(content, size.IsNarrow(scale, ThemeManager.TextFactor));
        else Reflow.SetNarrowBelow(content, size.NarrowBelow);

        // DialogResult may only be set on a window shown with ShowDialog, and WPF throws
        // otherwise. The _modal flag guards against that when the window is shown modelessly.
        dialog.CloseRequested += (_, accepted) => { if (_modal) DialogResult = accepted; };
        // A dialog that cannot be dismissed stays open until it has a result; otherwise closing
        // without one cancels it.
        Closing += (_, e) =>
        {
            // Cancelling is skipped once dispatcher shutdown has begun, so an undismissable dialog
            // cannot block the application from exiting. Without that check the window would
            // refuse to close during shutdown.
            if (_dialog.Result is null && !_dialog.CanBeDismissed && !Dispatcher.HasShutdownStarted)
            {
                e.Cancel = true;
            }
            else if (_dialog.Result is null) _dialog.Cancel();
        };
        PreviewKeyDown += OnPreviewKeyDown;
        if (dialog is StoreDiscountPromptViewModel discount)
        {
            // Section 6.2: $ and % switch the basis — keyboard input or a pasted value.
            PreviewTextInput += (_, e) =>
            {
                if (!e.Handled && e.Text is "$" or "%")
                {
                    if (Keyboard.FocusedElement is TextBox box)
                    {
                        e.Handled = true;
                        discount.SetKind(e.Text == "$");
                        // The caret goes to the end because the box's text may change when the
                        // kind switches.
                        box.CaretIndex = box.Text.Length;
                    }
                }
                // The field states a format (Section 2.7): input that does not keep it is refused.
                if (!e.Handled && Keyboard.FocusedElement is TextBox amount
                    && EntryCharacters.Filter(e.Text, amount.Text.Remove(amount.SelectionStart, amount.SelectionLength), point: true, minusAtStart: false) != e.Text)
                    e.Handled = true;
            };
            DataObject.AddPastingHandler(this, (_, e) =>
            {
                if (e.Source is not TextBox box) return;
                // The default paste is always cancelled, and the filtered text is inserted by hand
                // instead. If the clipboard holds no Unicode text, the paste does nothing at all.
                e.CancelCommand();
                if (e.DataObject.GetData(DataFormats.UnicodeText) is not string text) return;
                // A pasted value that carries a $ or % switches the basis, with $ winning when
                // both appear. The symbols are then stripped by the same filter used for typed
                // input.
                if (text.Contains('$', StringComparison.Ordinal) || text.Contains('%', StringComparison.Ordinal))
                    discount.SetKind(text.Contains('$', StringComparison.Ordinal));
                box.SelectedText = EntryCharacters.Filter(text, box.Text.Remove(box.SelectionStart, box.SelectionLength), point: true, minusAtStart: false);
                // SelectedText replaces the selection and leaves the inserted text selected.
                // Moving the caret to its end and clearing the selection leaves the caret after
                // the paste, as typing would.
                box.CaretIndex = box.SelectionStart + box.SelectionLength;
                box.SelectionLength = 0;
            });
        }
        // Section 12.4: dialog input counts as activity, and the idle watch ticks every second
        // while the dialog is open.
        if (dialog is IIdleWatch idle)
        {
            PreviewKeyDown += (_, _) => idle.NoteActivity();
            PreviewMouseDown += (_, _) => idle.NoteActivity();
            PreviewMouseWheel += (_, _) => idle.NoteActivity();
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (_, _) => idle.Tick();
            timer.Start();
            // The timer is stopped on close so it does not keep ticking the ViewModel after the
            // window is gone.
            Closed += (_, _) => timer.Stop();
        }

        // A search request from help focuses its search field.
        if (dialog is HelpViewModel help)
            help.SearchRequested += (_, _) =>
            {
                if (FindChild<TextBox>(this) is { } box) { box.Focus(); box.SelectAll(); }
            };
        if (dialog is SettingsViewModel settings)
            settings.SearchRequested += (_, _) =>
            {
                // Settings holds other text boxes too, so the search box is found by its tag.
                if (FindChild<TextBox>(this, e => e.Tag as string == SettingsSearchTag) is { } box) { box.Focus(); box.SelectAll(); }
            };
    }

    /// <summary>Shows the dialog modally; while it is shown, a close request sets the dialog result.</summary>
    public new bool? ShowDialog()
    {
        _modal = true;
        // The finally clears _modal after the modal loop ends, so a close request arriving later
        // does not touch DialogResult.
        try { return base.ShowDialog(); }
        finally { _modal = false; }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape in a non-empty search box clears it instead of leaving the dialog.
        if (e.Key == Key.Escape && Keyboard.FocusedElement is TextBox { Tag: SettingsSearchTag } search && search.Text.Length > 0)
        {
            search.Clear(); e.Handled = true; return;
        }
        // Section 11.8: in the Settings search box, Up/Down move the highlighted result and
        // Enter opens it.
        if (_dialog is SettingsViewModel live && Keyboard.Modifiers == 0
            && Keyboard.FocusedElement is TextBox { Tag: SettingsSearchTag })
        {
            bool handled = e.Key switch
            {
                Key.Up => live.MoveSearchHighlight(-1),
                Key.Down => live.MoveSearchHighlight(1),
                Key.Enter => live.OpenSearchHighlight(),
                _ => false
            };
            if (handled) { e.Handled = true; return; }
        }
        // Focus is walked up the logical tree, falling back to the visual tree, so that a focused
        // item inside an open drop-down still finds its ComboBox.
        if (e.Key == Key.Escape)
            for (DependencyObject? node = Keyboard.FocusedElement as DependencyObject; node is not null;
                 node = LogicalTreeHelper.GetParent(node) ?? VisualTreeHelper.GetParent(node))
                if (node is ComboBox { IsDropDownOpen: true })
                    return;                 // A combo whose list is open keeps its own Escape (Section 12.7).
        // Shortcuts take precedence over F1. F1 opens help only when no live key claims it, and
        // never from help itself, which prevents help from opening on top of help.
        if (Shortcuts.Dispatch(e, _dialog.LiveKeys)) e.Handled = true;
        else if (e.Key == Key.F1 && Keyboard.Modifiers == 0 && _dialog is not HelpViewModel)
        {
            e.Handled = true;
            // Help inherits this dialog's scale, read back from the applied transform, so it is
            // drawn at the same size. If no ScaleTransform is found, the scale falls back to 1.
            var itsScale = ((FrameworkElement)Content).LayoutTransform is ScaleTransform applied ? applied.ScaleX : 1;
            new DialogWindow(new HelpViewModel(_dialog.Title, _dialog.LiveKeys, [], HelpTopics.All), itsScale, this).ShowDialog();
        }
    }

    /// <summary>The first descendant of <paramref name="parent"/> of type <typeparamref name="T"/>.</summary>
    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject => FindChild<T>(parent, _ => true);

    private static T? FindChild<T>(DependencyObject parent, System.Func<T, bool> match) where T : DependencyObject
    {
        // The search is depth-first in child order. It only finds elements already in the visual
        // tree, so content that has not been loaded or templated yet is missed and the method
        // returns null.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T wanted && match(wanted)) return wanted;
            if (FindChild<T>(child, match) is { } deeper) return deeper;
        }
        return null;
    }
}
