using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Help;

/// <summary>One key on a screen's rail, for the help a screen opens with.</summary>
/// <remarks>
/// Help lists exactly what the register does, so:
/// the rail is where a screen's keys
/// live, and
/// <see cref="From"/> turns one into what help shows.
/// <see cref="Available"/> false is a key whose action cannot run just now (nothing to
/// print, a till already rung up) - the help shows it as unavailable rather than pretending it works.
/// </remarks>
public sealed record HelpKey(string Key, string Label, string Description, bool Available = true)
{
    /// <summary>What a screen reader says for one entry - the whole point of not just showing a table.</summary>
    public string AccessibleName => $"{Key}, {Label}. {Description}{(Available ? string.Empty : " Not available right now.")}";

    /// <summary>The key a rail action reads as.</summary>
    public static HelpKey From(RailAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Availability is read once, here. The record is immutable, so a key whose command becomes
        // runnable later still shows as unavailable until help is built again.
        return new HelpKey(action.KeyLabel, action.Label, action.Help, action.Command.CanExecute(null));
    }
}
