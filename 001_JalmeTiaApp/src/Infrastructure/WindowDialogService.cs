using System.Windows;
using JalmeTia.App.Views;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.App.Infrastructure;

/// <summary>Shows each dialog view-model in a <see cref="DialogWindow"/>, modal over the dialog
/// under it, or over <see cref="Owner"/> when none is open.</summary>
public sealed class WindowDialogService : IDialogService
{
    /// <summary>The dialogs on screen, the newest last.</summary>
    private readonly List<DialogWindow> _open = [];

    /// <summary>The window the first dialog sits over; none centres it on the screen.</summary>
    public Window? Owner { get; set; }

    /// <summary>The scale dialogs are drawn at; 1 when unset.</summary>
    public Func<double>? Scale { get; set; }

    public int Open => _open.Count;

    public event EventHandler? Closed;

    /// <summary>Shows the dialog on the screen's thread and answers whether it was accepted.</summary>
    public Task<bool> ShowAsync(DialogViewModel dialog)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        var dispatcher = Application.Current.Dispatcher;
        return dispatcher.CheckAccess()
            ? Task.FromResult(Show(dialog))
            : dispatcher.InvokeAsync(() => Show(dialog)).Task;
    }

    /// <summary>Closes every open dialog, newest first; each one that may be put aside is cancelled.</summary>
    public void CancelAll()
    {
        foreach (var window in Enumerable.Reverse(_open.ToList()))
            window.Close();
    }

    private bool Show(DialogViewModel dialog)
    {
        // An owner that is not shown yet (or no longer) cannot own a window.
        var owner = _open.LastOrDefault() ?? (Owner is { IsVisible: true } main ? main : null);
        var window = new DialogWindow(dialog, Scale?.Invoke() ?? 1, owner);
        _open.Add(window);
        try
        {
            window.ShowDialog();
        }
        finally
        {
            _open.Remove(window);
            Closed?.Invoke(this, EventArgs.Empty);
        }
        return dialog.Result == true;
    }
}
