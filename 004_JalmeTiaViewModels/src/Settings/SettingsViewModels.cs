using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using JalmeTia.Core.Security;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// The keyed-row leases of one Settings section. Holds opened for clicked
/// rows are kept per record key; <see cref="Shown"/> is the one whose
/// "edited by X" notice is on screen.
/// </summary>
internal sealed class RowLeases
{
    private SettingsSectionViewModel _section;
    private readonly Dictionary<string, RecordLease> _open;

    public RowLeases(SettingsSectionViewModel section)
    {
        _section = section;
        // Ordinal keys: record keys differing only by case or culture get separate holds.
        _open = new Dictionary<string, RecordLease>(StringComparer.Ordinal);
    }

    /// <summary>The keyed-row lease a bound row reads - null when nothing
    /// has been highlighted here.</summary>
    public RecordLease? Shown { get; private set; }

    /// <summary>Whether this section may take leases at all - the guard every
    /// lease site checks, so a signed-off section takes nothing.</summary>
    public bool Active { get; set; }

    /// <summary>Takes (or reuses) the lease hold for the clicked row and makes
    /// it the shown one. Does nothing but notify when inactive or when the
    /// section has no lease desk.</summary>
    public void Highlight(string key, string what, Action changed)
    {
        // Cleared first so an inactive section, a null key or a missing lease desk leaves no stale
        // notice from an earlier row on screen.
        Shown = null;
        if (Active && key is not null)
        {
            var desk = _section.Leases;
            if (desk is not null)
            {
                // Reuse the hold already opened for this record.
                if (!_open.TryGetValue(key, out var hold))
                {
                    hold = new RecordLease(desk, key, what);
                    // Wired once, when the hold is first made, so a change on any held row
                    // refreshes the bound view even after another row is shown.
                    hold.PropertyChanged += (_, _) => changed();
                    _open[key] = hold;
                    hold.Open();
                }
                Shown = hold;
            }
        }
        // Runs on every path, including the early-outs, so the view always rereads Shown after a
        // highlight.
        changed();
    }

    /// <summary>Whether a held row is someone else's - used beyond the one
    /// the cashier last clicked.</summary>
    public bool HeldElsewhere(string key) =>
        _open.TryGetValue(key, out var hold) && hold.IsHeldElsewhere;

    /// <summary>Drops every hold when the section is signed off and stops
    /// further leases from being taken.</summary>
    public void ReleaseAll()
    {
        // Disposed before the map is cleared; holds are only ever reached through this map, so one
        // left out would stay open.
        foreach (var hold in _open.Values) hold.Dispose();
        _open.Clear();
        Shown = null;
        // Cleared last, so a later Highlight takes no new lease until Active is set again.
        Active = false;
    }
}

/// <summary>One row in the permission scope lists: the permission, its
/// standing description, and whether granting it takes a separate PIN.</summary>
public sealed partial class PermissionChoice : ObservableObject
{
    public PermissionChoice(Permission permission, bool needsPin)
    {
        Permission = permission;
        Label = SecuritySettings.Describe(permission)
            + (permission == Permission.Refund ? " (returns)" : string.Empty)
            + (SecuritySettings.Default.AdminPinFor.Contains(permission)
                ? " - on by default"
                : " - off by default");
        this.needsPin = needsPin;
    }

    public Permission Permission { get; }
    public string Label { get; }

    /// <summary>Granting this one demands its own authorising PIN.</summary>
    [ObservableProperty] private bool needsPin;
}
