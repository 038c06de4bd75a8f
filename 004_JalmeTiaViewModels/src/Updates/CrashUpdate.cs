using System;
using System.Threading;
using System.Threading.Tasks;
using JalmeTia.Core.Update;
using JalmeTia.Data.Update;

namespace JalmeTia.ViewModels.Updates;

/// <summary>
/// Between an unhandled exception and the end of the program: whether a newer release is
/// ready for the exception dialog to offer, and starting it. Each step gives up on its own
/// clock (docs/updates.md), so a network call that does not answer never keeps the dialog
/// from appearing.
/// </summary>
public static class CrashUpdate
{
    /// <summary>
    /// The longest the exception dialog waits for an answer before showing with no offer.
    /// </summary>
    public static readonly TimeSpan CheckLimit = TimeSpan.FromSeconds(8);

    /// <summary>
    /// The release the exception dialog can offer to install, or null when there is none,
    /// the check did not conclude within <paramref name="limit"/>, or it fails. Never throws.
    /// </summary>
    public static UpdateOffer? Find(IUpdateDesk desk, TimeSpan limit)
    {
        if (desk is null) return null;
        Task<UpdateOffer?> check = Task.Run(() => FindAsync(desk, limit));
        // The outer wait gives the inner cancellation one second to end first; a timed-out task is
        // left running and ignored.
        try { return check.Wait(limit + TimeSpan.FromSeconds(1)) ? check.Result : null; }
        catch (AggregateException) { return null; }
    }

    private static async Task<UpdateOffer?> FindAsync(IUpdateDesk desk, TimeSpan limit)
    {
        try
        {
            using var cancel = new CancellationTokenSource(limit);
            await desk.CheckAsync(cancel.Token).ConfigureAwait(false);
            // Only a release downloaded and ready to install yields one; a found but unready
            // release gives null.
            return desk.Ready();
        }
        catch (Exception) { return null; }
    }

    /// <summary>What the exception dialog says when a release is ready to install.</summary>
    public static string Offer(UpdateOffer ready)
    {
        ArgumentNullException.ThrowIfNull(ready);
        return $"A newer version, Brightline-Mall-Manager {ready.Version}, is downloaded and checked, and it may fix this. "
            + "Yes: install it now - the program opens again by itself in a minute or two, with nothing lost. No: just close.";
    }

    /// <summary>
    /// The longest the exception dialog waits for the update to start before answering anyway.
    /// </summary>
    public static readonly TimeSpan StartLimit = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Starts the ready release, waiting at most <paramref name="limit"/>: a start that did not
    /// answer in time, or failed, is reported as not started, with what to do instead.
    /// </summary>
    public static UpdateStart Start(IUpdateDesk desk, TimeSpan limit)
    {
        ArgumentNullException.ThrowIfNull(desk);
        // Task.Run keeps the start off the calling thread, so Wait can give up at the limit.
        Task<UpdateStart> apply = Task.Run(() => desk.StartUpdateAsync());
        try
        {
            // On timeout the update may still be starting; TookTooLong says it may install by
            // itself later.
            return apply.Wait(limit)
                ? apply.Result
                : new UpdateStart(false, TookTooLong);
        }
        catch (AggregateException ex)
        {
            return new UpdateStart(false, $"The update could not be started ({ex.InnerException?.Message}). "
                + "Install it from Brightline's site (brightline.example, Download), or ask Brightline.");
        }
    }

    /// <summary>What the dialog says when the wait for Start runs out (above).</summary>
    public static string TookTooLong =>
        "The update did not start in time, so the program closes now. It may still install and open "
        + "the program again by itself in a few minutes; if it does not, install it from Brightline's site (brightline.example, Download), or ask Brightline.";

    /// <summary>
    /// The update desk's own account of the fetch that just ended, added to the message; the
    /// message alone when there is no desk or no account.
    /// </summary>
    public static string WithOutcome(string message, IUpdateDesk desk)
    {
        // A null desk, or one with no account, leaves the message as it is.
        string? said = desk?.TakeOutcome();
        return said is null ? message : message + Environment.NewLine + Environment.NewLine + said;
    }
}
