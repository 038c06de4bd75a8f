namespace JalmeTia.ViewModels.Reports;

/// <summary>An address the pickers can fill in from, together with whose address it is, so a
/// screen can name the address it offers.</summary>
public sealed record SavedAddress(string Address, string Whose);
