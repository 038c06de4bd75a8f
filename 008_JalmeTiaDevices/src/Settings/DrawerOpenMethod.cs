namespace JalmeTia.Devices.Settings;

/// <summary>
/// How a cash drawer is opened.
/// </summary>
public enum DrawerOpenMethod
{
    /// <summary>The receipt printer carries the open command to the drawer.</summary>
    ReceiptPrinterKick,

    /// <summary>A port of the drawer's own.</summary>
    DirectPort,

    /// <summary>
    /// No drawer is opened at all, unlike ByHand, which shows a screen asking the operator to open
    /// it.
    /// </summary>
    None,

    /// <summary>
    /// Its own controller on the till network, called directly. One call;
    /// no connection kept open.
    /// </summary>
    Network,

    /// <summary>
    /// Nothing opens it. Pressing the till open button shows a screen
    /// and asks the operator to open the till by hand.
    /// </summary>
    ByHand,
}
