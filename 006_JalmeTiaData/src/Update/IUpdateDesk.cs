using JalmeTia.Core.Install;
using JalmeTia.Core.Update;

namespace JalmeTia.Data.Update;

/// <summary>
/// What the update knows today, and the buttons the update screen uses.
/// </summary>
public interface IUpdateDesk
{
    /// <summary>
    /// Where the update is up to. See <see cref="UpdateDeskStep"/>; the default is what a stand-in
    /// that has nothing to say reports.
    /// </summary>
    UpdateDeskStep Step => UpdateDeskStep.Idle;

    /// <summary>
    /// Whether an update is on its way; false unless the desk says otherwise.
    /// </summary>
    bool UpdateOnItsWay => false;

    /// <summary>
    /// What was decided about the running build.
    /// </summary>
    UpdateState State { get; }

    /// <summary>What was last decided about the running build, or null before anybody has asked.</summary>
    UpdateCheck? LastCheck { get; }

    /// <summary>
    /// Asks the server what this computer's build is upgradeable to.
    /// </summary>
    Task<UpdateCheck> CheckAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The offer that should be on screen now, or null while there is nothing to announce.
    /// </summary>
    UpdateOffer? Offer();

    /// <summary>
    /// The download that is ready and waiting, or null while there is nothing to install.
    /// </summary>
    UpdateOffer? Ready();

    /// <summary>Remembers that this version has been announced, so it is not announced again.</summary>
    void Dismiss(string version);

    /// <summary>
    /// Asks the installer to start.
    /// A false in the answer means the installer was not started.
    /// </summary>
    Task<UpdateStart> StartUpdateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Where the last update ended, once; null when there is nothing to report.
    /// </summary>
    string? TakeOutcome();

    /// <summary>
    /// Raised when <see cref="State"/> changes.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>
    /// Raised when the update has been handed over to the installer.
    /// </summary>
    event EventHandler? HandedOver;
}
