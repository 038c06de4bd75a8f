using JalmeTia.Core.Security;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// The pairing link when both registers are in one process: each side holds the other's
/// public key and can see it, so the <i>code</i> one side shows is the one read off the
/// other's screen — which is all the code is for. No network, no waiting.
/// </summary>
public sealed class InProcessPairing : IPairingLink
{
    private readonly System.Threading.Lock _gate = new();
    private readonly Dictionary<string, AdmissionRequest> _asking = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Admission> _replies = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public void Ask(AdmissionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var _ = _gate.EnterScope();
        // One reply per key ever: an answer already waiting must not be silently replaced.
        if (!_replies.ContainsKey(request.PublicKey)) _asking[request.PublicKey] = request;
    }

    /// <inheritdoc />
    public Admission? TakeReply(string publicKey)
    {
        using var _ = _gate.EnterScope();
        // A reply is handed over only once: taking it removes it.
        return _replies.Remove(publicKey, out var admission) ? admission : null;
    }

    /// <inheritdoc />
    public IReadOnlyList<AdmissionRequest> Answering()
    {
        using var _ = _gate.EnterScope();
        return [.. _asking.Values];
    }

    /// <inheritdoc />
    public void Reply(AdmissionRequest to, Admission admission, Operator admin)
    {
        ArgumentNullException.ThrowIfNull(to);
        ArgumentNullException.ThrowIfNull(admission);
        using var _ = _gate.EnterScope();
        // The reply is stored even if no request for that key is waiting.
        _asking.Remove(to.PublicKey);
        _replies[to.PublicKey] = admission;
    }
}
