using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Backup;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Dialogs;

/// <summary>
/// The owner's password, asked anywhere this computer needs the company key lock: turning past the first
/// time it is shown, clearing the till, clearing the day, and the owner's door. A wrong guess locks out for
/// ten minutes and says so. The password is never kept on the computer, so wiping it leaves the lock locked
/// and takes a new key.
///
/// Letter keys are how the numeric pad's top row types on this POS (the pad's digits are taken by screens that
/// enter money and quantities), so the password goes in as words and digits; the box shows bullets, and the
/// password itself never goes where something reads the screen.
/// </summary>
public sealed partial class OwnerPasswordViewModel : DialogViewModel
{
    public OwnerPasswordViewModel(string title, string explanation, bool confirming, string acceptLabel = "OK",
        string cancelLabel = "Cancel", bool askCode = true, DialogBranding? branding = null, string? heading = null)
    {
        Title = title;
        Explanation = explanation;
        Confirming = confirming;
        AsksCode = askCode;
        _acceptLabel = acceptLabel;
        _cancelLabel = cancelLabel;
        Branding = branding;
        Heading = heading ?? title;
    }

    public override DialogBranding? Branding { get; }

    /// <summary>The heading of the dialog body.</summary>
    public string Heading { get; }

    private readonly string _acceptLabel;
    private readonly string _cancelLabel;

    public override string Title { get; }
    protected override string AcceptLabel => _acceptLabel;

    public string Explanation { get; }
    public bool Confirming { get; }

    /// <summary>
    /// Whether this dialog also asks for the owner's authenticator code. The owner's door asks for the
    /// password alone - that is the one door that turns the key <i>back</i>, the moment someone asks, and a
    /// number would be one else to have to read aloud to him - while every other question the key decides
    /// asks for both, for the same reason the door asks for the password: to know it is him. The code is only
    /// ever asked here, where it has to be passed along; never stored on the computer.
    /// </summary>
    public bool AsksCode { get; }

    /// <summary>The label for the password box.</summary>
    public static string PasswordLabel => "The owner's password for ownerportal.example";

    /// <summary>Section heading guarding password entry.</summary>
    public static string PasswordHeading => PasswordLabel;

    /// <summary>Section heading guarding password entry, twice.</summary>
    public static string PasswordTwiceHeading => PasswordLabel + ", twice, and their code";

    /// <summary>
    /// Held in fields, not observable properties, so the password never reaches a binding; cleared
    /// only by Forget.
    /// </summary>
    private string _password = string.Empty;
    private string _again = string.Empty;

    [ObservableProperty] public partial string Code { get; set; } = string.Empty;
    [ObservableProperty] public partial string? Problem { get; set; }

    /// <summary>Where the screen reports a change to each box, so the password never rests in a binding.</summary>
    public void EnterPassword(string typed)
    {
        // Any edit clears the shown error, so a stale message never sits under corrected input.
        _password = typed ?? string.Empty;
        Problem = null;
    }

    public void EnterAgain(string typed)
    {
        _again = typed ?? string.Empty;
        Problem = null;
    }

    /// <summary>The password, for the caller that asked for it.</summary>
    public string Password => _password;

    /// <summary>The authenticator code as typed - spaces taken out, since people write "482 931" - or
    /// "" where this dialog did not ask for it. Only ever passed on to the lock, never stored here.</summary>
    public string OwnerCode => new((Code ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new RailAction("Enter", AcceptLabel, new RelayCommand(Accept), RailTone.Primary)
        {
            Help = "Uses the owner's password for ownerportal.example and the code from their authenticator app, as typed; a mistake is shown in red under the boxes.",
        },
        new RailAction("Esc", _cancelLabel, new RelayCommand(Cancel))
        {
            Help = "Closes this; nothing typed here is kept.",
        },
    ];

    /// <summary>Wipes what was typed, when the caller has finished with it.</summary>
    public void Forget()
    {
        _password = string.Empty;
        _again = string.Empty;
        // Code goes through the property, so this also clears Problem via OnCodeChanged.
        Code = string.Empty;
    }

    protected override bool OnAccepting()
    {
        // Translates rules into a human message checked before the caller ever sees the dialog result.
        string? problem = CompanyKeyLock.PasswordProblem(_password, Confirming ? _again : _password);
        // The code is checked only after the password passes, so one problem shows at a time;
        // exactly six ASCII digits, no other characters.
        if (problem is null && AsksCode && (OwnerCode.Length != 6 || !OwnerCode.All(char.IsAsciiDigit)))
        {
            problem = "Type the 6-digit code your authenticator app shows now.";
        }
        Problem = problem;
        // Returning false keeps the dialog open with the message shown.
        return Problem is null;
    }

    partial void OnCodeChanged(string value) { Problem = null; }
}
