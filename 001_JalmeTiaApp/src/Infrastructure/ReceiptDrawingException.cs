namespace JalmeTia.App.Infrastructure;

/// <summary>A receipt that could not be drawn: a fault in its layout, not a problem of the printer
/// it was going to.</summary>
public sealed class ReceiptDrawingException(string message, Exception inner) : Exception(message, inner);
