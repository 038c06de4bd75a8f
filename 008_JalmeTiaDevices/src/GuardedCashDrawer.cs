using JalmeTia.Devices.Drawers;

namespace JalmeTia.Devices;

/// <summary>A cash drawer with <see cref="PaymentGuard"/> at the kick.</summary>
/// <remarks>While the guard gives a refusal, the drawer is not opened; the
/// refusal is recorded and returned as a failed result. <see cref="PaymentGuard.None"/>
/// is how a register built without a guard says not to worry.</remarks>
public sealed class GuardedCashDrawer : ICashDrawer
{
    private readonly Func<PaymentGuard> _guard;
    private readonly Action? _opened;

    /// <summary><paramref name="opened"/> is called after the drawer is
    /// open, for the record the desk keeps.</summary>
    public GuardedCashDrawer(ICashDrawer device, Func<PaymentGuard> guard, Action? opened = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(guard);

        // Wrapping a guarded drawer again wraps the drawer underneath.
        Device = device is GuardedCashDrawer already ? already.Device : device;
        _guard = guard;
        _opened = opened;
    }

    public ICashDrawer Device { get; }

    public DeviceKind Kind => Device.Kind;

    public string DisplayName => Device.DisplayName;

    public DeviceStatus Status => Device.Status;

    public bool IsSimulated => Device.IsSimulated;

    public string Sensor => Device.Sensor;

    public Task<DrawerReading> ReadAsync(CancellationToken cancellationToken = default) =>
        Device.ReadAsync(cancellationToken);

    public event EventHandler? StatusChanged
    {
        add => Device.StatusChanged += value;
        remove => Device.StatusChanged -= value;
    }

    public Task<DeviceResult> OpenAsync(
        DrawerRequest? request = null,
        CancellationToken cancellationToken = default)
    {
        // The guard is fetched on every call rather than held, so a change of guard takes effect
        // on the next kick.
        PaymentGuard guard = _guard();
        string? reason = guard.Refusal();

        if (reason is not null)
        {
            // A null request is logged as an on-demand opening; the invoice appears in the record
            // only when there is one.
            DrawerRequest asked = request ?? DrawerRequest.OnDemand;
            guard.Record($"cash drawer not opened ({(asked.Invoice is null ? asked.Reason : asked.Reason + ", " + asked.Invoice)}): " + reason);

            return Task.FromResult(
                DeviceResult.Failed("The cash drawer was not opened. " + reason));
        }

        // The refusal check runs synchronously, so a refused kick never reaches the device.
        return OpenAndTellAsync(request, cancellationToken);
    }

    private async Task<DeviceResult> OpenAndTellAsync(
        DrawerRequest? request,
        CancellationToken cancellationToken)
    {
        DeviceResult result = await Device.OpenAsync(request, cancellationToken).ConfigureAwait(false);

        // The opened callback fires only after the device reports success, never on a failed or
        // refused kick.
        if (result.Succeeded)
        {
            _opened?.Invoke();
        }

        return result;
    }
}

/// <summary>How a drawer reaches the plain device when nothing refuses to
/// open it.</summary>
public static class CashDrawers
{
    /// <summary>The plain device under <paramref name="drawer"/> when it is the
    /// guarded one, otherwise <paramref name="drawer"/> itself.</summary>
    public static ICashDrawer Unguarded(this ICashDrawer drawer)
    {
        ArgumentNullException.ThrowIfNull(drawer);
        // Wrapping never nests, so one step always reaches the plain device.
        return drawer is GuardedCashDrawer guarded ? guarded.Device : drawer;
    }
}
