namespace JalmeTia.ViewModels.Sync;

using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using JalmeTia.Core.Site;
using JalmeTia.ViewModels.Sale;

/// <summary>Keeps the register's network link to the other registers on exactly when the register
/// sells - or is a viewer only because another register runs a newer version, which the link tells
/// it and lifts - and off otherwise; a register taken out of use keeps it off for good.</summary>
public sealed class ViewerLink
{
    private readonly SaleViewModel _sale;

    private readonly Func<Task> _start;

    private readonly Func<Task> _stop;

    private readonly Action<string> _log;

    /// <summary>
    /// The semaphore is one-wide so that starts and stops run one at a time and in the order they
    /// were asked for.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);

    private bool _wanted;

    private bool _removed;

    public ViewerLink(SaleViewModel sale, Func<Task> start, Func<Task> stop, Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(sale);
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(stop);
        _sale = sale;
        _start = start;
        _stop = stop;
        _log = log ?? (_ => { });
        sale.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SaleViewModel.IsViewer))
            {
                // Not awaited: an IsViewer change that arrives while a start or stop is running
                // queues on the semaphore instead of blocking the property setter.
                _ = FollowAsync().ContinueWith(
                    t => _log("sync: the network link could not follow the register's status: " +
                        t.Exception?.GetBaseException().Message),
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
            }
        };
    }

    public bool Running { get; private set; }

    /// <summary>Starts following the register: now, and whenever it changes status.</summary>
    public Task StartAsync()
    {
        // Until StartAsync is called, _wanted is false, so IsViewer changes never start the link.
        _wanted = true;
        return FollowAsync();
    }

    /// <summary>Runs the link when the register sells, stops it when it can't, and does nothing
    /// when it is already as asked.</summary>
    public async Task FollowAsync()
    {
        // Held across the awaits: `IsViewer` can flip again while a start or a stop is in flight,
        // and two starts must not race each other.
        await _one.WaitAsync().ConfigureAwait(false);
        try
        {
            // A register that is a viewer only because another register runs a newer version keeps the link.
            bool viewing = _wanted && (!_sale.IsViewer || _sale.Services.Standing.Current?.Reason == ViewerReason.VersionBehind)
                && !_removed;
            if (viewing && !Running)
            {
                await _start().ConfigureAwait(false);
                // Running is set only after start completes, so if start throws, Running stays
                // false and the next follow tries again.
                Running = true;
                _log("sync: this register sells: the network link to the other registers runs.");
            }
            else if (!viewing && Running)
            {
                await _stop().ConfigureAwait(false);
                Running = false;
                // Removal is recorded only when a running link is stopped; it is never checked
                // while the link is already off.
                _removed = _sale.IsRemoved;
                _log(_removed
                    ? "sync: this register was taken out of use: the network link is stopped for good - " +
                      "no listening, no beacons, no dialling."
                    : "sync: this register can't sell: the network link is stopped - no listening, no " +
                      "beacons, no dialling - until it sells again.");
            }
        }
        finally
        {
            _one.Release();
        }
    }
}
