using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Security;

/// <summary>
/// The sign-in for a PIN reset: the shop's owner signs in with the shop's account, or a code read out
/// by support is typed.
/// </summary>
public sealed partial class PinResetSignInViewModel : DialogViewModel
{
    /// <summary>
    /// Held in a plain field, not an observable property, so the typed password never raises a
    /// change notification; it is set only through EnterPassword.
    /// </summary>
    private string _password = string.Empty;

    public PinResetSignInViewModel(string? problem = null, bool bySupport = false, string email = "")
    {
        Problem = problem;
        BySupport = bySupport;
        Email = email;
    }

    public override string Title => "Forgot the admin PIN?";

    protected override string? AcceptLabel => BySupport ? "Use the code" : "Sign in";

    /// <summary>What to do now, and where to ask elsewhere - the whole point of this screen.</summary>
    public string Explanation => BySupport
        ? "Type the code Tillworks support read to you (12 letters and numbers). It works once, on this register, for 30 minutes. Then you choose whose PIN to set. Needs the internet."
        : "The shop's owner signs in with the shop's Tillworks account. Then you choose whose PIN to set - an admin's or a cashier's - and Tillworks emails the owner that it was done. Needs the internet. No owner here? Press F5 for a code from Tillworks support.";

    /// <summary>False: the owner signs in with the shop's account. True: a code from support is typed.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Explanation), nameof(ByOwner))]
    public partial bool BySupport { get; set; }

    /// <summary>Whether the owner, not support, is the one signing in.</summary>
    public bool ByOwner => !BySupport;

    [ObservableProperty]
    public partial string Email { get; set; }

    /// <summary>The owner's 6-digit authenticator code.</summary>
    [ObservableProperty]
    public partial string Code { get; set; } = string.Empty;

    /// <summary>The 12-letter code in the raw, including the dashes it might have come in with.</summary>
    [ObservableProperty]
    public partial string SupportCode { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? Problem { get; set; }

    /// <summary>The password's collection point while it is validated.</summary>
    public void EnterPassword(string typed)
    {
        // A null from the view is taken as nothing typed, so the length check in CheckOwner sees
        // zero rather than failing on null.
        _password = typed ?? string.Empty;
        Problem = null;
    }

    /// <summary>The password just typed, to be checked.</summary>
    public string Password => _password;

    /// <summary>The authenticator code, with no spaces.</summary>
    public string OwnerCode => new([.. (Code ?? string.Empty).Where(static c => !char.IsWhiteSpace(c))]);

    /// <summary>Lets go of what was typed, without waiting for the garbage collector.</summary>
    public void Forget()
    {
        // Run after every attempt, accepted or cancelled, so a refused sign-in comes back with the
        // password and both codes empty; only the way of signing in and the email survive.
        _password = string.Empty;
        Code = string.Empty;
        SupportCode = string.Empty;
    }

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new RailAction("Enter", AcceptLabel, new RelayCommand(Accept), RailTone.Primary)
        {
            Help = "Checks what is typed with Tillworks' site; if it is right, you choose whose PIN to set.",
        },
        new RailAction("F5", BySupport ? "Sign in as the owner instead" : "I have a code from Tillworks support", new RelayCommand(Switch))
        {
            Help = "Switches between the owner signing in to Tillworks' site and a code Tillworks support read to you.",
        },
        new RailAction("Esc", "Cancel", new RelayCommand(Cancel))
        {
            Help = "Closes this with nothing changed.",
        },
    ];

    /// <summary>Flips between owner and support, keeping whatever was typed, and lets the rail restate what F5 does.</summary>
    public void Switch()
    {
        // What was typed is kept across the switch; only the reason shown is cleared, since it
        // belonged to the other way of signing in.
        BySupport = !BySupport;
        Problem = null;
        // The F5 label and the Enter label both depend on BySupport, so the rail is rebuilt to
        // restate them.
        RebuildActions();
    }

    protected override bool OnAccepting()
    {
        // Only the fields of the chosen way are checked; the other way's fields are ignored even
        // if filled.
        Problem = BySupport ? CheckSupportCode() : CheckOwner();
        return Problem is null;
    }

    private string? CheckOwner()
    {
        if (!(Email ?? string.Empty).Contains('@', StringComparison.Ordinal))
        {
            return "Type the email address of the shop's Tillworks account.";
        }

        if (_password.Length == 0)
        {
            return "Type the password of the shop's Tillworks account.";
        }

        // Spaces are already gone from OwnerCode, so "123 456" passes; any other character,
        // including non-ASCII digits, fails.
        return OwnerCode.Length == 6 && OwnerCode.All(char.IsAsciiDigit)
            ? null
            : "Type the 6-digit code the owner's authenticator app shows now.";
    }

    private string? CheckSupportCode()
    {
        // Dashes and any other punctuation are dropped before counting, so "ABCD-EFGH-JKLM" counts
        // as 12.
        var letters = new string([.. (SupportCode ?? string.Empty).Where(char.IsAsciiLetterOrDigit)]);

        return letters.Length == 12 ? null : "Type the 12 letters and numbers of Tillworks support's code.";
    }

    /// <summary>
    /// Editing either code clears a stale reason, as EnterPassword does for the password.
    /// </summary>
    partial void OnCodeChanged(string value) => Problem = null;

    partial void OnSupportCodeChanged(string value) => Problem = null;
}
