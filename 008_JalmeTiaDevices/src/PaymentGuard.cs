using System;

namespace JalmeTia.Devices;

/// <summary>Whether an unfinished card attempt should refuse the cash
/// drawer's kick; decided by whoever holds the attempts, not by the
/// drawer.</summary>
/// <remarks>The refusal text is what the register shows.</remarks>
public sealed class PaymentGuard
{
    /// <summary>
    /// A guard that never refuses and records nothing.
    /// </summary>
    public static PaymentGuard None { get; } = new(() => null);

    private readonly Func<string?> _refusal;
    private readonly Action<string>? _record;

    /// <param name="record">What the register records when something is
    /// <em>refused</em>.</param>
    public PaymentGuard(Func<string?> refusal, Action<string>? record = null)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        _refusal = refusal;
        _record = record;
    }

    /// <summary>Why the drawer must not open, or <c>null</c> when it may.</summary>
    public string? Refusal() => _refusal();

    public void Record(string line) => _record?.Invoke(line);
}
