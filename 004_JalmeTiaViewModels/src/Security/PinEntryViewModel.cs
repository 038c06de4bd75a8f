using System.Buffers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Security;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Security;

/// <summary>Digits arriving one at a time, held in a fixed array that is zeroed when cleared.</summary>
internal sealed class PinBuffer
{
    // A fixed size rather than an open-ended list: the longest PIN the register takes is eight digits.
    private readonly char[] _digits = new char[8];

    public int Count { get; private set; }

    public ReadOnlySpan<char> Span => _digits.AsSpan(0, Count);

    public bool Add(char digit)
    {
        // Only ASCII digits, and at most eight; a ninth digit is refused rather than overwriting.
        if (digit is < '0' or > '9' || Count == _digits.Length) { return false; }
        _digits[Count++] = digit;
        return true;
    }

    public bool Remove()
    {
        if (Count == 0) { return false; }
        // The removed digit is overwritten so no copy stays in the array beyond Count.
        _digits[--Count] = '\0';
        return true;
    }

    public void CopyFrom(PinBuffer other)
    {
        // Cleared first so a longer earlier PIN leaves no trailing digits.
        Clear();
        foreach (var digit in other.Span) { Add(digit); }
    }

    public bool SameAs(PinBuffer other) => Span.SequenceEqual(other.Span);

    public void Clear()
    {
        // Zeroes all eight slots, not just the first Count.
        Array.Clear(_digits);
        Count = 0;
    }
}

/// <summary>
/// Keypad-first PIN entry shared by sign-in and admin re-authentication. The digits are typed into
/// this dialog and nowhere else, and handed to the caller's check only when OK is pressed.
/// </summary>
public abstract partial class PinDialogViewModel : DialogViewModel
{
    private protected PinBuffer Pin { get; } = new();

    protected PinDialogViewModel()
    {
        // However the dialog is closed, the digits are wiped with it.
        CloseRequested += (_, _) => Wipe();
    }

    public int DigitCount => Pin.Count;

    /// <summary>What the digit strip shows: one bullet per digit.</summary>
    public string Mask => new('●', Pin.Count);

    public string AccessibleStatus => FieldName + ", " + (Pin.Count == 1 ? "1 digit" : $"{Pin.Count} digits") + " entered";

    /// <summary>What the accessible status calls the field being typed into.</summary>
    protected virtual string FieldName => "PIN entry";

    [ObservableProperty]
    public partial string Prompt { get; protected set; } = string.Empty;

    [ObservableProperty]
    public partial string Message { get; protected set; } = string.Empty;

    public void Type(char digit)
    {
        if (Pin.Add(digit)) { DigitsChanged(); }
    }

    public void Backspace()
    {
        if (Pin.Remove()) { DigitsChanged(); }
    }

    protected override string AcceptLabel => "OK";
    /// <summary>
    /// OK stays disabled until at least the minimum length is typed.
    /// </summary>
    protected override bool CanAccept() => Pin.Count >= PinRules.MinLength;

    protected virtual IEnumerable<RailAction> ExtraActions() => [];

    protected override IReadOnlyList<RailAction> BuildActions()
    {
        // OK, Backspace and the way out, then any extras, then the digits.
        var actions = new List<RailAction>
        {
            new("Enter", AcceptLabel, new RelayCommand(Accept, CanAccept), RailTone.Primary),
            new("Back", "Delete a digit", new RelayCommand(Backspace), KeyLabel: "Backspace"),
            // Under a shop's own brand the way out reads "Back".
            new("Esc", Branding is null ? "Cancel" : "Back", new RelayCommand(Cancel))
        };
        actions.AddRange(ExtraActions());

        for (var digit = '0'; digit <= '9'; digit++)
        {
            // Copied per pass so each command types its own digit, not the loop's final value.
            var d = digit;
            // Both the main-row and numeric-pad keys type the same digit.
            actions.Add(new RailAction("D" + d, d.ToString(), new RelayCommand(() => Type(d)), RailTone.Normal, false));
            actions.Add(new RailAction("NumPad" + d, d.ToString(), new RelayCommand(() => Type(d)), RailTone.Normal, false));
        }
        return actions;
    }

    protected void Wipe()
    {
        Pin.Clear();
        DigitsChanged();
    }

    private void DigitsChanged()
    {
        OnPropertyChanged(nameof(DigitCount));
        OnPropertyChanged(nameof(Mask));
        OnPropertyChanged(nameof(AccessibleStatus));
        // Rebuilds the rail so OK's enabled state follows the new digit count.
        RefreshActions();
    }
}

/// <summary>Asks for a PIN and checks it with whatever check it is handed.</summary>
/// <remarks>
/// With <c>offerForgot</c> set, the prompt also offers a "forgot" action. Choosing it closes the
/// dialog as cancelled with <see cref="ForgotChosen"/> set, so the caller can offer a remote reset.
/// </remarks>
public sealed class PinEntryViewModel : PinDialogViewModel
{
    private readonly PinChecker _check;
    private readonly bool _offerForgot;

    public PinEntryViewModel(string title, string prompt, PinChecker check, bool offerForgot = false)
    {
        ArgumentNullException.ThrowIfNull(check);
        Title = title;
        Prompt = prompt;
        _check = check;
        _offerForgot = offerForgot;
    }

    public override string Title { get; }

    /// <summary>True once "forgot it" has been chosen: the caller then reads "offer a remote reset", not "no".</summary>
    public bool ForgotChosen { get; private set; }

    protected override IEnumerable<RailAction> ExtraActions() =>
        !_offerForgot ? [] :
        [
            new RailAction("F5", "Forgot the admin PIN? (needs the internet)",
                new RelayCommand(Forgot), RailTone.Normal)
            {
                Help = "Sets a new admin or cashier PIN on Larkspur's site's word: the shop's owner signs in to Larkspur's " +
                       "site here, or types a code Larkspur support gave. Needs the internet."
            }
        ];

    /// <summary>Marks the PIN as forgotten and closes the prompt.</summary>
    public void Forgot()
    {
        ForgotChosen = true;
        // Cancel closes the dialog as not accepted; ForgotChosen is what tells it from a plain
        // cancel.
        Cancel();
    }

    protected override bool OnAccepting()
    {
        var outcome = _check(Pin.Span);
        // Wiped right after the check, whatever the outcome, so a failed PIN is not left for the
        // next try.
        Wipe();

        if (outcome.IsCorrect) { return true; }

        Message = outcome.Message;
        // A name with no more tries: nothing is gained by holding the dialog open on a counter that is
        // now at zero.
        if (outcome.Outcome == PinCheckOutcome.Locked) { Close(false); }
        // Returning false keeps the dialog open for another try unless Close was already called.
        return false;
    }
}

/// <summary>
/// Asks for a new PIN twice and hands the confirmed PIN to the saver passed in.
/// </summary>
public sealed class NewPinViewModel : PinDialogViewModel
{
    private readonly PinSaver _save;
    private readonly string _firstPrompt;
    private readonly string _noun;
    private readonly PinBuffer _first = new();

    /// <summary>The footer under every PIN screen: where the PIN is stored, and that nobody here can read it back.</summary>
    public const string KeptNote = "Nothing is written down: the register keeps only a scrambled form of the PIN, and Larkspur never sees it.";

    /// <summary>
    /// <paramref name="noun"/> is the word for what is being kept; <paramref name="whose"/> names whose it is
    /// for, and defaults to the title.
    /// </summary>
    public NewPinViewModel(string title, string prompt, PinSaver save, DialogBranding? branding = null,
        string? whose = null, string noun = "PIN")
    {
        ArgumentNullException.ThrowIfNull(save);
        Title = title;
        _noun = noun;
        _firstPrompt = $"{prompt} Type the new {noun} ({PinRules.MinLength} to {PinRules.MaxLength} digits), then Enter.";
        Prompt = _firstPrompt;
        _save = save;
        Branding = branding;
        Whose = whose ?? title;

        // The first entry of the new PIN is as sensitive as the second, and is wiped when the dialog goes.
        CloseRequested += (_, _) => _first.Clear();
    }

    public override string Title { get; }
    public override DialogBranding? Branding { get; }

    /// <summary>Whom this PIN is for, as the heading names it.</summary>
    public string Whose { get; }

    /// <summary>The heading: "Choose ...'s PIN".</summary>
    public string Heading => "Choose " + Whose + "'s PIN";

    /// <summary>The step chip over the keypad.</summary>
    public string PassChip => Confirming ? "Step 2 of 2 · Type it again" : "Step 1 of 2 · Type the new PIN";

    /// <summary>The label over the mask: the new PIN first, then the same PIN again.</summary>
    public string FieldLabel => Confirming ? Whose + "'s PIN again" : Whose + "'s new PIN";

    public bool Confirming { get; private set; }

    public static IReadOnlyList<string> Rules { get; } =
    [
        $"{PinRules.MinLength} to {PinRules.MaxLength} digits.",
        "Not all the same digit, and not a run like 1234.",
        "Nobody else's: cashiers get PINs of their own in Settings."
    ];

    protected override string FieldName => Confirming ? "New " + _noun + " again" : "New " + _noun;

    protected override bool OnAccepting()
    {
        if (!Confirming)
        {
            var problem = PinRules.Problem(Pin.Span);
            if (problem is not null)
            {
                Wipe();
                // The rule text says "PIN"; it is reworded to this dialog's noun.
                Message = problem.Replace("PIN", _noun, StringComparison.Ordinal);
                return false;
            }

            // The first entry moves to its own buffer so the keypad buffer can take the
            // confirmation.
            _first.CopyFrom(Pin);
            Wipe();
            Message = string.Empty;
            Confirming = true;
            Prompt = "Type the same " + _noun + " again, then Enter.";
            OnPropertyChanged(nameof(Confirming));
            OnPropertyChanged(nameof(AccessibleStatus));
            OnPropertyChanged(nameof(PassChip));
            OnPropertyChanged(nameof(FieldLabel));
            // False keeps the dialog open for the second entry.
            return false;
        }

        // The saver runs only when both entries match; a null result means saved.
        var error = _first.SameAs(Pin) ? _save(Pin.Span) : "The two " + _noun + "s were different.";
        Wipe();

        if (error is null) { _first.Clear(); return true; }

        // Any failure, a mismatch or the saver refusing, wipes the first entry and starts over
        // from step one.
        _first.Clear();
        Confirming = false;
        Prompt = _firstPrompt;
        Message = error + " Start again.";
        OnPropertyChanged(nameof(Confirming));
        OnPropertyChanged(nameof(AccessibleStatus));
        OnPropertyChanged(nameof(PassChip));
        OnPropertyChanged(nameof(FieldLabel));
        return false;
    }
}

/// <summary>
/// A cashier's sign-in at the station: the cashier types their own PIN and the vault says who it is.
/// </summary>
public sealed class SignInViewModel : PinDialogViewModel
{
    private readonly PinVault _vault;

    public SignInViewModel(PinVault vault, string stationName)
    {
        ArgumentNullException.ThrowIfNull(vault);
        _vault = vault;
        Title = "Sign in - " + stationName;
        // With no active users there is nobody to sign in, and the prompt says so.
        Prompt = vault.Users.Any(u => u.Active) ? TypePin
            : "There is nobody to sign in yet. An admin adds users in Settings (F12), Security.";
    }

    public override string Title { get; }

    /// <summary>The prompt beneath the title when there is somebody to sign in.</summary>
    public const string TypePin = "Type your PIN and Enter.";

    /// <summary>Who signed in, once the PIN checks out.</summary>
    public Operator? SignedIn { get; private set; }

    protected override string FieldName => "Your PIN";

    protected override bool OnAccepting()
    {
        var outcome = _vault.SignIn(Pin.Span, "sign-in");
        // Wiped after the vault has read the span, before any outcome is acted on.
        Wipe();

        if (outcome.IsCorrect)
        {
            SignedIn = outcome.Who;
            return true;
        }

        Message = outcome.Message;
        // Out of tries: the dialog would otherwise stand waiting on somebody who has stepped away.
        if (outcome.Outcome == PinCheckOutcome.Locked) { Close(false); }
        return false;
    }
}
