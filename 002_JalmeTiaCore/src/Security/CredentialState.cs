namespace JalmeTia.Core.Security;

/// <summary>One named user. <c>Pin</c> is null until the admin has set one for them.</summary>
public sealed record CashierAccount(string Id, string Name, string? Pin, bool Active)
{
    /// <summary>
    /// Leaves out Pin so a stored PIN never appears through ToString in logs.
    /// </summary>
    public override string ToString() => "CashierAccount " + Id + " " + Name;
}

/// <summary>
/// What a register knows about its users: the admin PIN, the cashier list and the sign-in failure count per
/// cashier, with the terminal lock and the sign-in bookkeeping that goes with them.
/// </summary>
public sealed record CredentialState(
    string? AdminPin,
    IReadOnlyList<CashierAccount> Cashiers,
    IReadOnlyDictionary<string, LockoutState> Attempts,
    TerminalLock? Lock = null,
    IReadOnlyList<PinClash>? Clashes = null,
    IReadOnlyList<DamagedPin>? DamagedNoted = null,
    IReadOnlyList<DateTimeOffset>? SignInFailures = null)
{
    /// <summary>
    /// Stored PINs noted as damaged.
    /// </summary>
    public IReadOnlyList<DamagedPin>? DamagedNoted { get; init; } = DamagedNoted;

    /// <summary>When sign-ins failed.</summary>
    public IReadOnlyList<DateTimeOffset>? SignInFailures { get; init; } = SignInFailures;

    /// <summary>
    /// The terminal lock, when the admin has put it on.
    /// </summary>
    public TerminalLock? Lock { get; init; } = Lock;

    /// <summary>
    /// PINs that clash with one another.
    /// </summary>
    public IReadOnlyList<PinClash>? Clashes { get; init; } = Clashes;

    /// <summary>
    /// What a register starts from before it has heard from the store: no admin PIN, no cashiers, no attempts.
    /// </summary>
    public static CredentialState Empty { get; } = new(null, [], new Dictionary<string, LockoutState>());
}
