/*
 * An activity period enum, and an interface that exposes a read-only list of RailAction keys.
 */
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Settings;

public enum ActivityPeriod { All, Today, Yesterday, ThisWeek, ThisMonth }

public interface ISectionKeys
{
    IReadOnlyList<RailAction> Keys { get; }
}
