using JalmeTia.Core.Security;

namespace JalmeTia.Core.Site;

/// <summary>
/// Activating this computer on GALBERIX's site: ask for a code the owner approves there, ask what became of it,
/// and let go of a key the site holds when a setup backs out.
/// </summary>
public interface IActivation
{
    /// <summary>True for a developer stand-in that activates without the site.</summary>
    bool IsStandIn { get; }

    /// <summary>Which site is asked, said for the screen.</summary>
    string Explanation { get; }

    /// <summary>Asks the site for a code for this computer's key.</summary>
    /// <exception cref="ActivationException">The site refused, or could not be reached.</exception>
    Task<ActivationTicket> StartAsync(ActivationRequest request, IRegisterSigner signer, CancellationToken cancellationToken);

    /// <summary>Asks the site what became of a code; a site not reached is an answer too.</summary>
    Task<ActivationPoll> PollAsync(ActivationTicket ticket, IRegisterSigner signer, DateTimeOffset now, CancellationToken cancellationToken);

    /// <summary>Tells the site this computer lets its key go, freeing any place it took.</summary>
    Task<PairingRelease> ReleaseAsync(IRegisterSigner signer, CancellationToken cancellationToken);
}

/// <summary>What is asked for: the kind of activation, for this computer's public key.</summary>
public sealed record ActivationRequest(ActivationKind Kind, string PublicKey);

/// <summary>
/// A code the site gave: what it was asked for, its own id, the code the owner types, where the owner approves it,
/// until when it works (<see cref="DateTimeOffset.MaxValue"/> for a code with no end) and how often to ask about it.
/// </summary>
public sealed record ActivationTicket(ActivationKind Kind, string Id, string UserCode, string ApproveAt,
    DateTimeOffset ExpiresAt, TimeSpan PollEvery);

/// <summary>What the site said of a code, or that it could not be asked.</summary>
/// <param name="State">Where the request stands; <see cref="ActivationState.NoAnswer"/> when the site was not reached.</param>
/// <param name="Message">The site's answer in words.</param>
public sealed record ActivationPoll(ActivationState State, string Message)
{
    /// <summary>The activation, once approved and its licence taken.</summary>
    public Activation? Activation { get; init; }

    /// <summary>Why the site could not be reached, when it could not.</summary>
    public SiteFailure? Failure { get; init; }

    /// <summary>The owner approved it on the site, and it still waits on the site.</summary>
    public bool SiteApproved { get; init; }

    /// <summary>Why the licence the site sent with its approval was not taken; null when none was refused.</summary>
    public string? LicenceNotTaken { get; init; }

    /// <summary>The site has withdrawn the key that asked.</summary>
    public bool KeyRevoked { get; init; }
}

/// <summary>An ask for a code the site refused, or could not be made.</summary>
public sealed class ActivationException : Exception
{
    public ActivationException(string message) : base(message) { }

    public ActivationException(SiteFailure failure) : base(failure?.Summary)
    {
        Failure = failure;
    }

    /// <summary>Why the site could not be reached, when that is why.</summary>
    public SiteFailure? Failure { get; }

    /// <summary>The site holds this computer's key as a register already.</summary>
    public bool AlreadyActivated { get; init; }
}
