namespace JalmeTia.Data.Update;

/// <summary>
/// Where this register stands in an update handoff.
/// </summary>
public enum UpdateDeskStep
{
    /// Nothing on this register has acted.
    Idle,

    /// The helper startup or handoff is in progress.
    Starting,

    /// A newer program owns the next handoff for this register.
    HandedOver,
}
