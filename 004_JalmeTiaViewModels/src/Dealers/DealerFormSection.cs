namespace JalmeTia.ViewModels.Dealers;

/// <summary>
/// The dealer form is split into these three sections.
/// </summary>
public enum DealerFormSection { Dealer, Business, Tax }
