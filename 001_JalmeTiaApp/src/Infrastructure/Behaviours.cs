using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Security;
using JalmeTia.ViewModels.Settings;

namespace JalmeTia.App.Infrastructure;

/// <summary>
/// Attached behaviours for the WPF shell.
/// </summary>
public static class Behaviours
{
    public static readonly DependencyProperty SelectAllOnFocusProperty =
        DependencyProperty.RegisterAttached("SelectAllOnFocus", typeof(bool), typeof(Behaviours),
            new PropertyMetadata(false, OnSelectAllOnFocusChanged));

    public static bool GetSelectAllOnFocus(DependencyObject element)
        => (bool)element.GetValue(SelectAllOnFocusProperty);

    public static void SetSelectAllOnFocus(DependencyObject element, bool value)
        => element.SetValue(SelectAllOnFocusProperty, value);

    private static void OnSelectAllOnFocusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box || e.NewValue is not true) return;

        // Select on keyboard focus (Tab / programmatic), not on a mouse click — that one
        // must still be able to place the caret.
        box.GotKeyboardFocus += (_, _) => box.SelectAll();
        // Only a click that brings focus from outside is intercepted. Once the box has focus,
        // clicks go through and place the caret as usual.
        box.PreviewMouseLeftButtonDown += (_, args) =>
        {
            if (box.IsKeyboardFocusWithin) return;
            box.Focus();
            // Marking the click handled stops the press from placing the caret and so undoing the
            // selection made on focus.
            args.Handled = true;
        };
    }

    public static readonly DependencyProperty FocusOnLoadProperty =
        DependencyProperty.RegisterAttached("FocusOnLoad", typeof(bool), typeof(Behaviours),
            new PropertyMetadata(false, OnFocusOnLoadChanged));

    public static bool GetFocusOnLoad(DependencyObject element)
        => (bool)element.GetValue(FocusOnLoadProperty);

    public static void SetFocusOnLoad(DependencyObject element, bool value)
        => element.SetValue(FocusOnLoadProperty, value);

    private static void OnFocusOnLoadChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element || e.NewValue is not true) return;

        // Input priority lets the load and layout finish first, so the focus set here is not taken
        // back by the window's own focus.
        element.Loaded += (_, _) => element.Dispatcher.BeginInvoke(() =>
        {
            element.Focus();
            (element as TextBox)?.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Focus the control and pin a text entry's caret to the start of its existing
    /// text (no selection) once it has loaded.
    /// </summary>
    public static readonly DependencyProperty FocusAtTopOnLoadProperty =
        DependencyProperty.RegisterAttached("FocusAtTopOnLoad", typeof(bool), typeof(Behaviours),
            new PropertyMetadata(false, OnFocusAtTopOnLoadChanged));

    public static bool GetFocusAtTopOnLoad(DependencyObject element)
        => (bool)element.GetValue(FocusAtTopOnLoadProperty);

    public static void SetFocusAtTopOnLoad(DependencyObject element, bool value)
        => element.SetValue(FocusAtTopOnLoadProperty, value);

    private static void OnFocusAtTopOnLoadChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box || e.NewValue is not true) return;

        box.Loaded += (_, _) => box.Dispatcher.BeginInvoke(() =>
        {
            box.Focus();
            // This clears any selection and puts the caret at index 0.
            box.Select(0, 0);
            box.ScrollToHome();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Focus the control when the property turns true, provided it is visible and the
    /// property is still true once the dispatcher gets to it.
    /// </summary>
    public static readonly DependencyProperty FocusWhenTrueProperty =
        DependencyProperty.RegisterAttached("FocusWhenTrue", typeof(bool), typeof(Behaviours),
            new PropertyMetadata(false, OnFocusWhenTrueChanged));

    public static bool GetFocusWhenTrue(DependencyObject element)
        => (bool)element.GetValue(FocusWhenTrueProperty);

    public static void SetFocusWhenTrue(DependencyObject element, bool value)
        => element.SetValue(FocusWhenTrueProperty, value);

    private static void OnFocusWhenTrueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element || e.NewValue is not true) return;

        element.Dispatcher.BeginInvoke(() =>
        {
            // This is checked again on the dispatcher, because the property may have turned false
            // or the element may be hidden by then.
            if (!element.IsVisible || !GetFocusWhenTrue(element)) return;
            element.Focus();
            (element as TextBox)?.SelectAll();
            if (element is TextBox box)
            {
                box.Select(0, 0);
                box.ScrollToHome();
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Focus the control each time it becomes visible while it is loaded and the
    /// property is true; a text entry gets its text selected.
    /// </summary>
    public static readonly DependencyProperty FocusWhenShownProperty =
        DependencyProperty.RegisterAttached("FocusWhenShown", typeof(bool), typeof(Behaviours),
            new PropertyMetadata(false, OnFocusWhenShownChanged));

    public static bool GetFocusWhenShown(DependencyObject element)
        => (bool)element.GetValue(FocusWhenShownProperty);

    public static void SetFocusWhenShown(DependencyObject element, bool value)
        => element.SetValue(FocusWhenShownProperty, value);

    private static void OnFocusWhenShownChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element || e.NewValue is not true) return;

        element.IsVisibleChanged += (_, args) =>
        {
            if (args.NewValue is not true) return;
            // A visibility change before load is ignored; the focus is left to the load
            // behaviours.
            if (!element.IsLoaded || !GetFocusWhenShown(element)) return;
            element.Dispatcher.BeginInvoke(new Action(() =>
            {
                element.Focus();
                (element as TextBox)?.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        };
    }

    /// <summary>
    /// Keep keyboard focus following the selected item within a list: on every
    /// <see cref="Selector.SelectionChanged"/>, and only while the list already
    /// holds focus, defer to the dispatcher and — if the item is still selected,
    /// realised and not yet focused — give its container keyboard focus.
    /// </summary>
    public static readonly DependencyProperty FocusFollowsSelectionProperty =
        DependencyProperty.RegisterAttached("FocusFollowsSelection", typeof(bool), typeof(Behaviours),
            new PropertyMetadata(false, OnFocusFollowsSelectionChanged));

    public static bool GetFocusFollowsSelection(DependencyObject element)
        => (bool)element.GetValue(FocusFollowsSelectionProperty);

    public static void SetFocusFollowsSelection(DependencyObject element, bool value)
        => element.SetValue(FocusFollowsSelectionProperty, value);

    private static void OnFocusFollowsSelectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Selector list || e.NewValue is not true) return;

        list.SelectionChanged += (_, _) =>
        {
            // Only a list that already holds focus moves it, so a selection set from code does not
            // pull focus away from another control.
            if (!list.IsKeyboardFocusWithin || list.SelectedItem is not { } item) return;

            list.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The selection or focus may have changed before the dispatcher ran, so both are
                // checked again. The focus is then never taken to an item that is no longer
                // selected.
                if (!list.IsKeyboardFocusWithin || list.SelectedItem != item) return;
                // ContainerFromItem returns null for an item that has not been realised, for
                // example one scrolled away in a virtualised list; such items are skipped.
                if (list.ItemContainerGenerator.ContainerFromItem(item) is UIElement container
                    && !container.IsKeyboardFocused)
                {
                    container.Focus();
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        };
    }

    /// <summary>
    /// After the bound collection changes, restore the selection index when the selected
    /// item is still in the list but the selector has lost its index.
    /// </summary>
    public static readonly DependencyProperty KeepSelectionWhenItemsChangeProperty =
        DependencyProperty.RegisterAttached("KeepSelectionWhenItemsChange", typeof(bool), typeof(Behaviours),
            new PropertyMetadata(false, OnKeepSelectionWhenItemsChangeChanged));

    public static bool GetKeepSelectionWhenItemsChange(DependencyObject element)
        => (bool)element.GetValue(KeepSelectionWhenItemsChangeProperty);

    public static void SetKeepSelectionWhenItemsChange(DependencyObject element, bool value)
        => element.SetValue(KeepSelectionWhenItemsChangeProperty, value);

    private static void OnKeepSelectionWhenItemsChangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Selector list || e.NewValue is not true) return;

        INotifyCollectionChanged? watched = null;
        void Reconcile()
        {
            // This applies only when SelectedItem survived the change but SelectedIndex became -1.
            // An item no longer in Items leaves the selection as it is.
            if (list.SelectedItem is { } selected && list.SelectedIndex < 0)
            {
                var index = list.Items.IndexOf(selected);
                if (index >= 0) list.SelectedIndex = index;
            }
        }

        void Rebind()
        {
            // The same source is left alone so the handler is never attached twice. Loaded and
            // DataContextChanged can both call this for one ItemsSource.
            if (ReferenceEquals(watched, list.ItemsSource)) return;
            if (watched is not null) watched.CollectionChanged -= OnItemsChanged;
            watched = list.ItemsSource as INotifyCollectionChanged;
            if (watched is not null) watched.CollectionChanged += OnItemsChanged;
        }
        void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs args) =>
            list.Dispatcher.BeginInvoke(Reconcile, System.Windows.Threading.DispatcherPriority.DataBind);

        list.Loaded += (_, _) => Rebind();
        // Deferred to Loaded priority so the ItemsSource binding has taken the new DataContext
        // before Rebind reads it.
        list.DataContextChanged += (_, _) => list.Dispatcher.BeginInvoke(Rebind,
            System.Windows.Threading.DispatcherPriority.Loaded);
        Rebind();
    }

    /// <summary>
    /// Group the rows of an ItemsControl's default view by the named property.
    /// </summary>
    public static readonly DependencyProperty GroupRowsByProperty =
        DependencyProperty.RegisterAttached("GroupRowsBy", typeof(string), typeof(Behaviours),
            new PropertyMetadata(null, OnGroupRowsByChanged));

    public static string? GetGroupRowsBy(DependencyObject element)
        => (string?)element.GetValue(GroupRowsByProperty);

    public static void SetGroupRowsBy(DependencyObject element, string? value)
        => element.SetValue(GroupRowsByProperty, value);

    /// <summary>
    /// Marks a list whose ItemsSource is already watched, so that a newly bound
    /// collection gets the grouping applied too.
    /// </summary>
    private static readonly DependencyProperty GroupRowsByWatchedProperty =
        DependencyProperty.RegisterAttached("GroupRowsByWatched", typeof(bool), typeof(Behaviours),
            new PropertyMetadata(false));

    private static void OnGroupRowsByChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ItemsControl list) return;
        // The marker keeps the ItemsSource watcher to one per list, however often GroupRowsBy
        // changes.
        if (!(bool)list.GetValue(GroupRowsByWatchedProperty))
        {
            list.SetValue(GroupRowsByWatchedProperty, true);
            var watch = DependencyPropertyDescriptor
                .FromProperty(ItemsControl.ItemsSourceProperty, typeof(ItemsControl));
            EventHandler changed = (_, _) => RefreshGrouping(list);
            watch.AddValueChanged(list, changed);
            // The watcher is removed on Unloaded and attached again on Loaded, where the grouping is
            // also refreshed for any ItemsSource set in between.
            list.Loaded += (_, _) =>
            {
                watch.RemoveValueChanged(list, changed);
                watch.AddValueChanged(list, changed);
                RefreshGrouping(list);
            };
            list.Unloaded += (_, _) => watch.RemoveValueChanged(list, changed);
        }
        RefreshGrouping(list);
    }

    private static void RefreshGrouping(ItemsControl list)
    {
        var collection = list.ItemsSource;
        if (collection is null) return;
        var view = CollectionViewSource.GetDefaultView(collection);
        if (view is null) return;
        // Null is treated as empty, which removes any grouping and adds none.
        var property = GetGroupRowsBy(list) ?? string.Empty;

        // Keep this helper idempotent: the same group can be requested more than once,
        // and WPF should never accumulate duplicate group headers.
        foreach (var existing in view.GroupDescriptions.OfType<PropertyGroupDescription>()
            .Where(g => g.PropertyName != property).ToList())
            view.GroupDescriptions.Remove(existing);
        // Adding only when no matching description is present stops duplicate groups when the same
        // name is requested twice.
        if (property.Length > 0
            && !view.GroupDescriptions.OfType<PropertyGroupDescription>()
                .Any(g => g.PropertyName == property))
            view.GroupDescriptions.Add(new PropertyGroupDescription(property));
    }

    public static readonly DependencyProperty SelectOnClickProperty =
        DependencyProperty.RegisterAttached("SelectOnClick", typeof(bool), typeof(Behaviours),
            new PropertyMetadata(false, OnSelectOnClickChanged));

    public static bool GetSelectOnClick(DependencyObject element)
        => (bool)element.GetValue(SelectOnClickProperty);

    public static void SetSelectOnClick(DependencyObject element, bool value)
        => element.SetValue(SelectOnClickProperty, value);

    /// <summary>
    /// Select the row under a mouse click.
    ///
    /// <c>ListBox.SelectionChanged</c> only fires on an actual selection change, so clicking
    /// the row that is already selected does nothing by itself; lists that need that click
    /// opt in here.
    /// </summary>
    private static void OnSelectOnClickChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Selector selector || e.NewValue is not true) return;

        selector.PreviewMouseLeftButtonDown += (_, args) =>
        {
            var original = args.OriginalSource as DependencyObject;
            // The walk stops at the first row container, or at the selector itself so a click on
            // the list's own chrome does not climb past it.
            while (original is not null && original is not ListBoxItem && original is not DataGridRow
                   && !ReferenceEquals(original, selector))
            {
                // Visual and Visual3D elements are walked through the visual tree. Anything else,
                // such as a Run inside a TextBlock, has no visual parent, so it climbs through the
                // logical tree.
                original = original is Visual or Visual3D
                    ? VisualTreeHelper.GetParent(original)
                    : LogicalTreeHelper.GetParent(original);
            }

            // A row's DataContext is its item, so assigning it selects the clicked row even when
            // it was already selected.
            if (original is FrameworkElement clicked && clicked.DataContext is { } row
                && (clicked is ListBoxItem || clicked is DataGridRow))
            {
                selector.SelectedItem = row;
            }
        };
    }

    public static readonly DependencyProperty SortCommandProperty =
        DependencyProperty.RegisterAttached("SortCommand", typeof(ICommand), typeof(Behaviours),
            new PropertyMetadata(null, OnSortCommandChanged));

    public static ICommand? GetSortCommand(DependencyObject element)
        => (ICommand?)element.GetValue(SortCommandProperty);

    public static void SetSortCommand(DependencyObject element, ICommand? value)
        => element.SetValue(SortCommandProperty, value);

    /// <summary>
    /// Route DataGridColumnHeader clicks through a view-model command with the column's
    /// SortMemberPath instead of DataGrid's own view sort.
    /// </summary>
    private static void OnSortCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The handler is attached only on the first change from null. Later command swaps are read
        // through GetSortCommand when a header is clicked, so they need no new handler.
        if (d is not DataGrid grid || e.OldValue is not null || e.NewValue is null) return;

        grid.Sorting += (_, args) =>
        {
            // Marking the event handled stops DataGrid's own view sort; the command does the
            // sorting.
            args.Handled = true;
            // When no command is bound, or it refuses the path, the click does nothing at all.
            if (GetSortCommand(grid) is { } command
                && command.CanExecute(args.Column.SortMemberPath))
            {
                command.Execute(args.Column.SortMemberPath);
            }
        };
    }

    public static readonly DependencyProperty SortedColumnProperty =
        DependencyProperty.RegisterAttached("SortedColumn", typeof(string), typeof(Behaviours),
            new PropertyMetadata(null, OnSortedColumnChanged));

    public static string? GetSortedColumn(DependencyObject element)
        => (string?)element.GetValue(SortedColumnProperty);

    public static void SetSortedColumn(DependencyObject element, string? value)
        => element.SetValue(SortedColumnProperty, value);

    private static void OnSortedColumnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid) return;

        void Apply()
        {
            // Only the matching column gets an ascending arrow, and every other column is cleared.
            // A null or unmatched name clears every arrow.
            foreach (var column in grid.Columns)
                column.SortDirection = column.SortMemberPath == GetSortedColumn(grid)
                    ? ListSortDirection.Ascending
                    : null;
        }

        Apply();
        // Applied again on Loaded so that columns which were not ready at the first change still
        // get the arrow. The handler is attached only once, on the first change from null.
        if (e.OldValue is null) grid.Loaded += (_, _) => Apply();
    }

    /// <summary>
    /// Bring the TextBlock into view whenever its Text becomes non-empty while it is visible.
    /// </summary>
    public static readonly DependencyProperty BringIntoViewWhenSetProperty =
        DependencyProperty.RegisterAttached("BringIntoViewWhenSet", typeof(bool), typeof(Behaviours),
            new PropertyMetadata(false, OnBringIntoViewWhenSetChanged));

    public static bool GetBringIntoViewWhenSet(DependencyObject element)
        => (bool)element.GetValue(BringIntoViewWhenSetProperty);

    public static void SetBringIntoViewWhenSet(DependencyObject element, bool value)
        => element.SetValue(BringIntoViewWhenSetProperty, value);

    private static void OnBringIntoViewWhenSetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock text || e.NewValue is not true) return;

        var watch = DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
        // Loaded priority waits until the new text has been laid out before scrolling to it.
        void Bring(object? sender, EventArgs args) => text.Dispatcher.InvokeAsync(() =>
        {
            // Empty text or a hidden or collapsed block does not scroll.
            if (!string.IsNullOrEmpty(text.Text) && text.Visibility == Visibility.Visible)
                text.BringIntoView();
        }, System.Windows.Threading.DispatcherPriority.Loaded);

        watch.AddValueChanged(text, Bring);

        // Loaded can fire again after a page/selection change; removing first keeps one
        // live watcher per bound TextBlock.
        text.Loaded += (_, _) =>
        {
            watch.RemoveValueChanged(text, Bring);
            watch.AddValueChanged(text, Bring);
        };
        // The watcher is removed on Unloaded, and the Loaded handler attaches it again.
        text.Unloaded += (_, _) => watch.RemoveValueChanged(text, Bring);
    }

    /// <summary>
    /// Keep the selected ListBox item or DataGrid row on screen.
    /// </summary>
    public static readonly DependencyProperty ScrollSelectionIntoViewProperty =
        DependencyProperty.RegisterAttached("ScrollSelectionIntoView", typeof(bool), typeof(Behaviours),
            new PropertyMetadata(false, OnScrollChanged));

    public static bool GetScrollSelectionIntoView(DependencyObject element)
        => (bool)element.GetValue(ScrollSelectionIntoViewProperty);

    public static void SetScrollSelectionIntoView(DependencyObject element, bool value)
        => element.SetValue(ScrollSelectionIntoViewProperty, value);

    private static void OnScrollChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ListBox list && e.NewValue is true)
        {
            list.SelectionChanged += (_, _) => ScrollSelectionIntoView(list);
            // This is the first pass, after layout. ScrollSelectionIntoView returns early until
            // there is a viewport.
            list.Dispatcher.InvokeAsync(() => ScrollSelectionIntoView(list),
                System.Windows.Threading.DispatcherPriority.Loaded);
            // A new DataContext can bring a new selection without a layout pass having
            // scrolled to it yet.
            list.DataContextChanged += (_, _) => list.Dispatcher.InvokeAsync(
                () => ScrollSelectionIntoView(list), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        if (d is DataGrid grid && e.NewValue is true)
        {
            // DataGrid has only the SelectionChanged hook, and ScrollIntoView handles its own
            // scroll units.
            grid.SelectionChanged += (_, _) => ScrollSelectionIntoView(grid);
        }
    }

    public static readonly DependencyProperty SecretEntryProperty =
        DependencyProperty.RegisterAttached("SecretEntry", typeof(bool), typeof(Behaviours),
            new PropertyMetadata(false, OnSecretEntryChanged));

    public static bool GetSecretEntry(DependencyObject element)
        => (bool)element.GetValue(SecretEntryProperty);

    public static void SetSecretEntry(DependencyObject element, bool value)
        => element.SetValue(SecretEntryProperty, value);

    /// <summary>
    /// PasswordBox does not follow Binding the way TextBox does (WPF's own restriction),
    /// so its value is forwarded to the <see cref="OptionEditorViewModel"/> through this helper.
    ///
    /// Also clears the visible dots once the view-model reports HasNewSecret as false.
    /// </summary>
    private static void OnSecretEntryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box || e.NewValue is not true) return;

        // This relays nothing when the DataContext is not an OptionEditorViewModel.
        box.PasswordChanged += (_, _) =>
            (box.DataContext as OptionEditorViewModel)?.EnterSecret(box.Password);

        void Watch(object? sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(OptionEditorViewModel.HasNewSecret)
                && sender is OptionEditorViewModel vm && !vm.HasNewSecret && box.Password.Length > 0)
            {
                // Checking the length first skips Clear on an empty box, so an empty box does not
                // raise another PasswordChanged.
                box.Clear();
            }
        }

        void UnwatchOld(object? _, DependencyPropertyChangedEventArgs args)
        {
            // Moving the watcher keeps it on the current DataContext only, so an old view-model
            // does not clear this box.
            if (args.OldValue is INotifyPropertyChanged old) old.PropertyChanged -= Watch;
            if (args.NewValue is INotifyPropertyChanged current) current.PropertyChanged += Watch;
        }

        box.DataContextChanged += UnwatchOld;
        // DataContextChanged does not fire for a context that was already set, so the initial one
        // is hooked here.
        if (box.DataContext is INotifyPropertyChanged initial) initial.PropertyChanged += Watch;
    }

    /// <summary>
    /// Attach to a PasswordBox to relay its Password into a MailAccountFields on
    /// each PasswordChanged, and clear the dots once the view-model reports
    /// HasNewPassword as false.
    /// </summary>
    public static readonly DependencyProperty MailPasswordEntryProperty =
        DependencyProperty.RegisterAttached("MailPasswordEntry", typeof(bool), typeof(Behaviours),
            new PropertyMetadata(false, OnMailPasswordEntryChanged));

    public static bool GetMailPasswordEntry(DependencyObject element)
        => (bool)element.GetValue(MailPasswordEntryProperty);

    public static void SetMailPasswordEntry(DependencyObject element, bool value)
        => element.SetValue(MailPasswordEntryProperty, value);

    private static void OnMailPasswordEntryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box || e.NewValue is not true) return;

        // This relays nothing when the DataContext is not a MailAccountFields.
        box.PasswordChanged += (_, _) =>
            (box.DataContext as MailAccountFields)?.EnterPassword(box.Password);

        void Watch(object? sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(MailAccountFields.HasNewPassword)
                && sender is MailAccountFields vm && !vm.HasNewPassword && box.Password.Length > 0)
            {
                // Checking the length first skips Clear on an empty box, so an empty box does not
                // raise another PasswordChanged.
                box.Clear();
            }
        }

        void UnwatchOld(object? _, DependencyPropertyChangedEventArgs args)
        {
            if (args.OldValue is INotifyPropertyChanged old) old.PropertyChanged -= Watch;
            if (args.NewValue is INotifyPropertyChanged current) current.PropertyChanged += Watch;
        }

        box.DataContextChanged += UnwatchOld;
        // The context already present is hooked here, because no DataContextChanged fires for it.
        if (box.DataContext is INotifyPropertyChanged initial) initial.PropertyChanged += Watch;
    }

    /// <summary>
    /// Forward a PasswordBox into the <see cref="PinResetSignInViewModel"/> or the
    /// <see cref="OwnerPasswordViewModel"/>, distinguished by this property's string value:
    /// "Again" targets the confirm box, anything else the first box.
    ///
    /// Deliberately carries no two-way Password binding.
    /// </summary>
    public static readonly DependencyProperty OwnerPasswordEntryProperty =
        DependencyProperty.RegisterAttached("OwnerPasswordEntry", typeof(string), typeof(Behaviours),
            new PropertyMetadata(null, OnOwnerPasswordEntryChanged));

    public static string? GetOwnerPasswordEntry(DependencyObject element)
        => (string?)element.GetValue(OwnerPasswordEntryProperty);

    public static void SetOwnerPasswordEntry(DependencyObject element, string? value)
        => element.SetValue(OwnerPasswordEntryProperty, value);

    private static void OnOwnerPasswordEntryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Any non-null string turns this on, and the value is captured once. A null value attaches
        // nothing.
        if (d is not PasswordBox box || e.NewValue is not string which) return;

        box.PasswordChanged += (_, _) =>
        {
            // PinResetSignInViewModel takes every box the same way; the "Again" value matters only
            // for OwnerPasswordViewModel.
            if (box.DataContext is PinResetSignInViewModel pin) pin.EnterPassword(box.Password);
            else if (box.DataContext is OwnerPasswordViewModel owner)
            {
                // The comparison is exact and case-sensitive, so any other value counts as the
                // first box.
                if (which == "Again") owner.EnterAgain(box.Password);
                else owner.EnterPassword(box.Password);
            }
        };
    }

    private static void ScrollSelectionIntoView(ListBox list)
    {
        // No selection means there is nothing to scroll to.
        if (list.SelectedIndex < 0) return;
        var scroller = FindScrollViewer(list);
        // Before layout there is no viewport yet; the dispatched calls above run again
        // once there is one.
        if (scroller is null || scroller.ViewportHeight <= 0) return;

        // CanContentScroll false means the offsets are in pixels, so the item arithmetic below
        // would be wrong.
        if (!scroller.CanContentScroll)
        {
            // Pixel scrolling: offsets are not item indices, so let the list bring the
            // item into view itself.
            list.ScrollIntoView(list.SelectedItem);
            return;
        }

        // In item-scrolling mode the offset and viewport count items, not pixels. Example: offset
        // 10, viewport 7.6 floored to 7, so rows 10 to 16 are fully shown; index 17 scrolls to 17
        // - 7 + 1 = 11, and index 4 scrolls to 4.
        var index = (double)list.SelectedIndex;
        // Flooring drops a partly visible last row, so a selection on that row counts as off
        // screen and is scrolled fully into view.
        var viewport = Math.Floor(scroller.ViewportHeight);
        if (index < scroller.VerticalOffset)
        {
            scroller.ScrollToVerticalOffset(index);
        }
        else if (index >= scroller.VerticalOffset + viewport)
        {
            // Math.Max keeps the offset from going negative when the viewport is taller than the
            // index.
            scroller.ScrollToVerticalOffset(Math.Max(0, index - viewport + 1));
        }
    }

    private static void ScrollSelectionIntoView(DataGrid grid)
    {
        var selected = grid.SelectedItem;
        if (selected is null) return;
        grid.ScrollIntoView(selected);
    }

    internal static ScrollViewer? FindScrollViewer(DependencyObject parent)
    {
        // The search is depth-first, taking the first ScrollViewer in child order. It returns null
        // before the template has been applied.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is ScrollViewer viewer) return viewer;
            if (FindScrollViewer(child) is { } nested) return nested;
        }
        return null;
    }
}
