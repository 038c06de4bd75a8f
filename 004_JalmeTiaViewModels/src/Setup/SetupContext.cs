using JalmeTia.Core;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Data.Backup;
using JalmeTia.Data.Sqlite;
using JalmeTia.Devices.Settings;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Security;
using JalmeTia.ViewModels.Updates;

namespace JalmeTia.ViewModels.Setup;

/// <summary>
/// Everything a setup step may reach for, plus what the steps find along the way.
/// </summary>
public sealed record SetupContext(
    string DatabasePath,
    IDialogService Dialogs,
    IClock Clock,
    IActivation Activation,
    IKeyWrapper Wrapper,
    DeviceConfiguration Devices,
    Action<string> Record,
    int PinIterations = 600000,
    PinSaver? JoinPin = null,
    Func<TimeSpan, CancellationToken, Task>? Wait = null,
    IErrorLog? Errors = null,
    PinHashing? HashPin = null,
    Func<IRegisterSigner, IBackupDestination>? GtBackups = null)
{
    // What the caller put in.
    public Func<IBackupDestination, IReadOnlyList<IBackupSource>>? Sources { get; init; }
    /// <summary>
    /// Init-only, so the caller fixes these while building the context; steps can only read them.
    /// </summary>
    public IDesktop? Desktop { get; init; }
    public UpdateAtHand? Updates { get; init; }
    public SetupPrinter? Printer { get; init; }
    public IPlatformKeyStore? PlatformKeys { get; init; }
    public SetupChoice? StartWith { get; init; }

    // What the steps find for the others.
    internal (Activation Activation, ActivationKey Key)? Claimed { get; set; }
    /// <summary>
    /// Unlike the constructor values, these can be set after construction, and a with-copy of the
    /// record takes whatever the steps have set so far. Steps that share state should therefore use
    /// the same instance.
    /// </summary>
    internal NewShopViewModel? ShopTyped { get; set; }
    /// <summary>
    /// This stays false until a step sets it, so later steps must not assume the recovery key has
    /// been checked.
    /// </summary>
    internal bool RecoveryKeyVoid { get; set; }
}

/// <summary>
/// What the cashier decided, and what they typed.
/// </summary>
public sealed record SetupResult(SetupChoice Chosen, string Said);
