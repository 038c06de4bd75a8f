using System.Threading.Tasks;
using JalmeTia.Core;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Reports;
/// <summary>
/// One report on the Reports menu. <see cref="Letter"/> is what is shown and what is typed;
/// <see cref="Number"/>, when it has one, is the numkey it also answers to, so the same report
/// opens whether the letter or the number is pressed - the two views carry these out of <see cref="Keys"/>.
/// <see cref="Open"/> builds the report's screen on the shared state; where a report is reached from the
/// sale screen directly too, <see cref="DirectKey"/> is exactly how.
/// </summary>
public sealed record ReportEntry(
    string Letter,
    int? Number,
    string Name,
    string Description,
    System.Func<DialogViewModel?> Open,
    string? DirectKey = null)
{
    /// <summary>The action the entry runs when it is a work flow rather than a report screen - opening a
    /// vendor's account, say - or <c>null</c> when <see cref="Open"/> builds the screen, as ever.</summary>
    public System.Func<Task>? Flow { get; init; }

    /// <summary>How it is keyed: the letter, then the numkey and the direct key when there are any.</summary>
    public string Keys => DirectKey is null ? Key : Key + "  (sale screen: " + DirectKey + ")";

    /// <summary>Name, key, then what it does - the line a screen reader reads for the highlighted one.</summary>
    public string AccessibleName => IsClose ? Name + ", key Esc. " + Description : $"{Name}, key {Key}. {Description}";
    /// <summary>
    /// The Close row is the one entry whose letter is "Esc"; every key and spoken name below reads
    /// it as Esc rather than as a letter with a number.
    /// </summary>
    public bool IsClose => Letter == "Esc";
    /// <summary>
    /// An entry with a number is keyed both ways, so "A" with 1 reads "A or 1"; one without reads
    /// the letter alone.
    /// </summary>
    public string Key => IsClose ? "Esc" : Number is int n ? $"{Letter} or {n}" : Letter;
    public string Label => Name;
    /// <summary>
    /// The direct key is added to the description only when there is one, as its own sentence after
    /// the description.
    /// </summary>
    public string Means => DirectKey is null ? Description : Description + " From the sale screen: " + DirectKey + ".";
    /// <summary>
    /// No entry is ever set apart from the others on the menu.
    /// </summary>
    public bool SetApart => false;
}
