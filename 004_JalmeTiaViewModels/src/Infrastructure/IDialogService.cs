namespace JalmeTia.ViewModels.Infrastructure;

/// <summary>
/// Default members let a host implement only ShowAsync.
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// How many dialogs this host holds open; zero by default.
    /// </summary>
    int Open => 0;

    /// <summary>
    /// A single dialog is on screen: hold it open and let it answer.
    /// </summary>
    Task<bool> ShowAsync(DialogViewModel dialog);

    /// <summary>
    /// Fires when a dialog has closed. Empty by default.
    /// </summary>
    event System.EventHandler? Closed { add { } remove { } }

    /// <summary>
    /// The host's way to cancel its dialogs. Does nothing by default.
    /// </summary>
    void CancelAll() { }
}
