/*
 * RecordLease follows one record's edit lease for an open view. Open subscribes to Changed and, if
 * nobody holds the key, starts a take whose task is exposed as Opening. Apply turns each lease
 * answer into HeldBy, ownership and a note. OnChanged re-reads the holder and retakes or rechecks.
 * Dispose unsubscribes and releases the lease if it is held. A take that finishes after Dispose is
 * released by LetGoIfClosed. Call Open once before relying on state.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalmeTia.ViewModels.Sync;

public sealed record LeaseDesk(
    IEditLeases Leases,
    string User,
    Func<int, string> Label,
    Func<string, Task<(string? Admin, string Message)>> AuthorizeBreak,
    JalmeTia.Core.Diagnostics.ActivityLog? Log)
{
    public Func<IReadOnlySet<int>>? GoneOnSite { get; init; }

    /// <summary>
    /// Leaves out registers reported gone on site. For example, unreachable [3,1] with gone {3}
    /// names only register 1. If every register is gone, the note is empty.
    /// </summary>
    public string NoteFor(IReadOnlyList<int> unreachable)
    {
        ArgumentNullException.ThrowIfNull(unreachable);
        // GoneOnSite is only queried when something is unreachable.
        var gone = unreachable.Count == 0 ? null : GoneOnSite?.Invoke();
        var named = gone is { Count: > 0 }
            ? unreachable.Where(r => !gone.Contains(r)).ToList()
            : unreachable;
        return named.Count == 0
            ? string.Empty
            : string.Join(" and ", named.Order().Select(Label)) +
              " can't be reached, so changes there could cross with yours.";
    }
}

public sealed partial class RecordLease : ObservableObject, IDisposable
{
    public const string StaleBanner = "Changed on another register while this register was away";
    public const string StaleHint = "Read-only here: Esc and open it again to see what was saved.";
    public const string LapsedNote =
        "This register was away and its hold on this record ran out: it may have been changed on another register meanwhile - Esc and open it again to be sure.";

    private readonly LeaseDesk _desk;
    private bool _mine;
    private bool _taking;
    private bool _disposed;

    public RecordLease(LeaseDesk desk, string recordKey, string what)
    {
        ArgumentNullException.ThrowIfNull(desk);
        ArgumentException.ThrowIfNullOrWhiteSpace(recordKey);
        _desk = desk;
        RecordKey = recordKey;
        What = what;
        Note = string.Empty;
    }

    public string RecordKey { get; }

    public string What { get; }

    /// <summary>
    /// The derived banner and editability properties are re-announced whenever this changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsHeldElsewhere), nameof(IsEditable), nameof(Banner), nameof(BannerHint), nameof(Announcement))]
    public partial LeaseHolder? HeldBy { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditable), nameof(Banner), nameof(BannerHint), nameof(Announcement))]
    public partial bool IsStale { get; private set; }

    [ObservableProperty]
    public partial string Note { get; private set; }

    /// <summary>
    /// This is the most recent take attempt. It stays completed when Open finds the record already
    /// held.
    /// </summary>
    public Task Opening { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// When set, a lapsed lease becomes stale only if this reports a change. When null, a lapse
    /// only adds LapsedNote.
    /// </summary>
    public Func<bool>? ChangedSinceOpened { get; init; }

    public bool IsHeldElsewhere => HeldBy is not null;
    public bool IsEditable => HeldBy is null && !IsStale;

    #region Texte plate
    public string Banner
    {
        get
        {
            var h = HeldBy;
            if (h is null) return IsStale ? StaleBanner : string.Empty;
            return $"Being edited on {_desk.Label(h.Register)} by {h.User} since {JalmeTia.Core.Sync.RegisterRole.Time(h.Since)}";
        }
    }

    public string BannerHint => HeldBy is null
        ? IsStale ? StaleHint : string.Empty
        : "Read-only here until they are done - Alt-K takes it over (admin PIN).";

    public string Announcement => Banner.Length == 0 ? string.Empty : $"{Banner}. {BannerHint}";
    #endregion

    public RecordLease Open()
    {
        _desk.Leases.Changed += OnChanged;
        HeldBy = _desk.Leases.HolderOf(RecordKey);
        if (HeldBy is null) Opening = TakeAsync();
        return this;
    }

    /// <summary>
    /// Returns null when nobody else holds the lease or the break succeeds. Returns the
    /// authorizer's message when refused. Returns Banner when someone still holds it afterwards.
    /// </summary>
    public async Task<string?> TakeOverAsync()
    {
        var was = HeldBy;
        if (was is null) return null;
        var (admin, banner) = await _desk.AuthorizeBreak($"Taking over {What} from {_desk.Label(was.Register)}");
        if (admin is null) return banner;

        // Stops OnChanged, raised during the break, from starting a second take or overwriting the
        // answer.
        _taking = true;
        LeaseAnswer answer;
        try { answer = await _desk.Leases.BreakAsync(RecordKey, _desk.User); Apply(answer); }
        finally { _taking = false; }
        _desk.Log?.Write("Security",
            $"took over editing {What} from {_desk.Label(was.Register)} ({was.User}, " +
            $"open since {JalmeTia.Core.Sync.RegisterRole.Time(was.Since)}) - by {admin}, admin PIN");
        // The view may have been disposed while awaiting, so a lease won here is handed back.
        LetGoIfClosed();
        return answer.HeldBy is null ? null : Banner;
    }

    public void Dispose()
    {
        // Dispose can run more than once, but releases only once.
        if (_disposed) return;
        _disposed = true;
        _desk.Leases.Changed -= OnChanged;
        if (_mine)
        {
            _mine = false;
            _desk.Leases.Release(RecordKey);
        }
    }

    private async Task TakeAsync()
    {
        _taking = true;
        try { Apply(await _desk.Leases.TakeAsync(RecordKey, _desk.User)); }
        finally { _taking = false; }
        LetGoIfClosed();
    }

    private void LetGoIfClosed()
    {
        if (_disposed && _mine)
        {
            _mine = false;
            _desk.Leases.Release(RecordKey);
        }
    }

    private void Apply(LeaseAnswer answer)
    {
        HeldBy = answer.HeldBy;
        // Ownership follows the answer: no other holder means this register has the lease.
        _mine = answer.HeldBy is null;
        Note = answer.HeldBy is null ? _desk.NoteFor(answer.Unreachable) : string.Empty;
    }

    private void OnChanged(object? sender, EventArgs e)
    {
        // Events during a take are ignored, because the take's own answer will be applied.
        if (_disposed || _taking) return;
        var c = _desk.Leases.HolderOf(RecordKey);
        if (c is not null)
        {
            HeldBy = c;
            _mine = false;
            Note = string.Empty;
        }
        else if (HeldBy is not null)
        {
            Opening = TakeAsync();
        }
        else if (_mine)
        {
            // While owning, the note is refreshed from registers that have not yet confirmed. An
            // empty result keeps the old note.
            var casesNotSaidYet = _desk.Leases.UnconfirmedWith(RecordKey);
            if (casesNotSaidYet is { Count: > 0 })
            {
                var note = _desk.NoteFor(casesNotSaidYet);
                if (note.Length > 0) Note = note;
            }

            CheckLapse();
        }
    }

    /// <summary>
    /// Returns false only when the record is stale. If the lease has lapsed and ChangedSinceOpened
    /// reports a change, IsStale is set, which makes IsEditable false and shows StaleBanner.
    /// </summary>
    public bool CheckLapse()
    {
        if (_disposed || !_mine || IsStale || HeldBy is not null) return !IsStale;
        if (!_desk.Leases.HasLapsed(RecordKey)) return true;
        var changed = ChangedSinceOpened;
        if (changed is not null)
        {
            if (changed()) { IsStale = true; return false; }
        }
        else if (!Note.Contains(LapsedNote, StringComparison.Ordinal))
        {
            Note = Note.Length == 0 ? LapsedNote : $"{Note} {LapsedNote}";
        }
        return true;
    }
}
