using CommunityToolkit.Mvvm.Input;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Dialogs;

public class MessageViewModel(string title, string message) : DialogViewModel
{
    public override string Title { get; } = title;
    public string Message { get; } = message;

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new("Enter", "OK", new RelayCommand(Accept), RailTone.Primary),
        new("Esc", "Close", new RelayCommand(Accept), RailTone.Normal, false),
    ];
}

/// <summary>
/// The message for a problem, with a key for the detail that is not in it. A failure a computer recovered
/// from reads as worse than the ones it could not: the modal says what happened this time, and the line
/// underneath it says where the rest is - or, because the writes fail on the same disk the log writes to,
/// that they are not anywhere.
/// </summary>
public sealed class ProblemViewModel(string title, string message, string? detail, string? loggedTo)
    : DialogViewModel
{
    /// <summary>
    /// Detail and LoggedTo may both be null; LoggedLine then says nothing was written.
    /// </summary>
    public override string Title { get; } = title;
    public string Message { get; } = message;

    /// <summary>The underlying exception for F1: not in the day's files, only the computer's log.</summary>
    public string? Detail { get; } = detail;

    /// <summary>The file the problem was recorded in, or null, said on its own line under the message.</summary>
    public string? LoggedTo { get; } = loggedTo;

    /// <summary>Where it went - a file to hand on, or that it could not be written down at all.</summary>
    public string LoggedLine => LoggedTo is null
        ? "It could not be written to a log file on this computer."
        : "Written to " + LoggedTo + " - give Corvid that file.";

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new RailAction("Enter", "OK", new RelayCommand(Accept), RailTone.Primary)
        {
            Help = "Closes this message.",
        },
        new RailAction("Esc", "Close", new RelayCommand(Accept), RailTone.Normal, false)
        {
            Help = "Closes this message.",
        },
    ];
}
