using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Setup;

/// <summary>
/// Pairs this computer with the shop's account on the site. The dialog asks the site for a code, shows it
/// (spelled and as a QR code of the sign-in link), and polls until the owner approves the register there.
/// A code that runs out is renewed, and a key the site already holds is let go of and replaced.
/// </summary>
public sealed partial class ActivationViewModel : DialogViewModel
{
    /// <summary>The longest wait between two polls while the site cannot be reached.</summary>
    public static readonly TimeSpan LongestPoll = TimeSpan.FromSeconds(30);

    public const string Heading = "Approve this register on your account";
    public const string StepOne = "Sign in to your account, or make one";
    public const string StepOneNote = "Free for 60 days from sign-up. This register is added to your account as you sign in.";
    public const string StepTwo = "Approve it in your register list";
    public const string EmailNote = "New account? The site asks you to confirm your email before it lets you approve.";
    public const string ElsewhereHeading = "Doing it from your phone or another computer?";
    public const string ElsewhereStepTwo = "Choose Add a register";
    public const string ElsewhereStepThree = "Type this code, choose Look it up, then check the pairing code above";
    public const string ScanNote = "Or scan it to skip steps 2 and 3";
    public const string CodeLabel = "Code to type";
    public const string PairingLabel = "Pairing code";
    public const string PairingCheck = "Not for typing - the site's card must show this same pairing code. If it does not, don't approve.";
    public const string RenewedSaid = "The code was renewed: the old one ran out, or F5 asked for a new one.";
    public const string KeyReplacedSaid = "Keystone's site had already taken this computer's earlier key (a setup here was approved there and not finished), so this computer made a new key and asked for a new code. If the site still lists the earlier one, the owner can release it there (Registers).";
    public const string MayHaveRunOut = "The code on screen may have run out by now - its time has passed. Still trying: as soon as Keystone's server answers, this screen keeps the code if it still works or shows a new one.";

    /// <summary>How many times one dialog may let its key go before it stops on the site's answer.</summary>
    public const int MostKeysLetGo = 5;

    /// <summary>How many codes shown on this dialog are kept, to be looked up again if the site says the key is taken.</summary>
    public const int MostCodesKept = 10;

    readonly IActivation _activation;
    readonly ActivationKind _kind;
    readonly IRegisterSigner _signer;
    readonly Func<DateTimeOffset> _now;
    readonly Func<TimeSpan, CancellationToken, Task> _delay;
    readonly IErrorLog? _errors;
    readonly Action<string>? _record;
    readonly IDesktop _desktop;
    readonly IActivationKey? _keyToLetGo;
    CancellationTokenSource? _run;
    int _keysLetGo;

    /// <summary>The codes this dialog has shown, oldest first.</summary>
    readonly List<ActivationTicket> _shown = [];

    /// <summary>The licence messages already written to the error log, so a repeated poll writes each once.</summary>
    readonly HashSet<string> _licenceNotTakenSaid = new(StringComparer.Ordinal);

    /// <summary>The current run against the site.</summary>
    public Task Running { get; private set; } = Task.CompletedTask;

    public ActivationViewModel(IActivation activation, ActivationKind kind, IRegisterSigner signer,
        Func<DateTimeOffset> now, Func<TimeSpan, CancellationToken, Task>? delay = null, IErrorLog? errors = null,
        Action<string>? record = null, IDesktop? desktop = null, IActivationKey? keyToLetGo = null)
    {
        ArgumentNullException.ThrowIfNull(activation);
        ArgumentNullException.ThrowIfNull(signer);
        ArgumentNullException.ThrowIfNull(now);
        // LetKeyGoAsync replaces this key, while PairingCode, Fingerprint and every request read
        // or sign with _signer. Requiring the same object means the key that is let go is the one
        // the site sees.
        if (keyToLetGo != null && !ReferenceEquals(keyToLetGo, signer))
            throw new ArgumentException("The key to let go of must be the signer itself.", nameof(keyToLetGo));
        _activation = activation;
        _kind = kind;
        _signer = signer;
        _now = now;
        _delay = delay ?? Task.Delay;
        _errors = errors;
        _record = record;
        _desktop = desktop ?? new NoDesktop();
        _keyToLetGo = keyToLetGo;
        // Closing cancels the run, and RunAsync swallows that cancellation.
        CloseRequested += (_, _) => _run?.Cancel();
    }

    /// <summary>The dialog's own sentence: a stand-in pairing is success-shaped but not a seat.</summary>
    public override string Title =>
        IsStandIn ? "Pair this register (developer stand-in)" : "Pair this register";

    /// <inheritdoc />
    public override DialogBranding Branding
    {
        get
        {
            // The default arm also covers any kind other than NewShop and AddRegister.
            var workflow = _kind switch
            {
                ActivationKind.NewShop => "Start a new shop",
                ActivationKind.AddRegister => "Add a register",
                _ => "Replace a register",
            };
            var rail = _kind switch
            {
                ActivationKind.NewShop => SetupFlow.NewShopSteps(1),
                ActivationKind.AddRegister => SetupFlow.JoinSteps(1),
                _ => SetupFlow.RestoreSteps(1),
            };
            return new DialogBranding(
                workflow,
                "Pair this register",
                "Your shop's account on keystone-pos.example is where you approve registers, add seats and see your backups.",
                "This screen moves on by itself once the register is approved.",
                rail);
        }
    }

    /// <summary>The first step when pairing from another computer or a phone.</summary>
    public static string ElsewhereStepOne =>
        $"Go to {SitePages.SignIn.Host}{SitePages.SignIn.AbsolutePath} and sign in as the shop owner";

    /// <summary>The site's approval page for the code on screen; null while no code is on screen.</summary>
    public Uri? SignInLink => HasCode ? SitePages.Approve(Code) : null;

    /// <summary>The site's sign-up page for the code on screen; null while no code is on screen.</summary>
    public Uri? SignUpLink => HasCode ? SitePages.SignUp(Code) : null;

    /// <summary>The rail action that opens the sign-in page.</summary>
    public RailAction SignIn => Actions.Single(a => a.Gesture == "S");

    /// <summary>The rail action that opens the sign-up page.</summary>
    public RailAction CreateAccount => Actions.Single(a => a.Gesture == "C");

    /// <summary>The QR matrix of <see cref="SignInLink"/>; null while no code is on screen.</summary>
    [ObservableProperty] bool[][]? _qrModules;

    /// <summary>Why a page could not be opened in the browser; empty when it could.</summary>
    [ObservableProperty] string _linkProblem = string.Empty;

    /// <summary>True when running against the developer stand-in rather than the site.</summary>
    public bool IsStandIn => _activation.IsStandIn;

    /// <summary>True against the real site.</summary>
    public bool IsSite => !IsStandIn;

    /// <summary>What the site is being asked for, by the kind of activation.</summary>
    public string Purpose => _kind switch
    {
        ActivationKind.NewShop => "Starting a new shop: the owner adds this register on Keystone's site, which makes it the shop's first, and the key that locks the shop's data is made on this computer.",
        ActivationKind.AddRegister => "Adding a register: the owner adds this computer on Keystone's site, as one more register the shop pays for.",
        _ => "Replacing a register: the owner adds this computer on Keystone's site in the old register's place, so the shop pays for no more registers than before.",
    };

    /// <summary>The activation's own explanation of the site being asked.</summary>
    public string Explanation => _activation.Explanation;

    /// <summary>This register's pairing code, which the site's card must show.</summary>
    public string PairingCode => _signer.Identity.PairingCode;

    /// <summary>The pairing code with non-breaking hyphens.</summary>
    public string PairingCodeShown => PairingCode.Replace('-', '‑');

    /// <summary>The key's fingerprint in groups of four.</summary>
    public string Fingerprint => string.Join(' ', _signer.Identity.Fingerprint.Chunk(4).Select(c => new string(c)));

    /// <summary>Where the state machine currently is.</summary>
    [ObservableProperty] ActivationStage _stage;

    /// <summary>The activation code on screen. Empty while no ask has returned.</summary>
    [ObservableProperty] string _code = string.Empty;

    /// <summary>Where the owner approves the code. Empty while no ask has returned.</summary>
    [ObservableProperty] string _approveAt = string.Empty;

    /// <summary>Until when the code works, in local 12-hour form. Empty while no ask has returned or the code has no end.</summary>
    [ObservableProperty] string _goodUntil = string.Empty;

    /// <summary>The one status line: the current phase and the site's answer.</summary>
    [ObservableProperty] string _status = string.Empty;

    /// <summary>Why the pairing stopped or waits on the owner; null while none applies.</summary>
    [ObservableProperty] string? _problem;

    /// <summary>True once a code is on screen.</summary>
    public bool HasCode => Code.Length > 0;

    /// <summary>True once a code on this dialog has been replaced by a new one.</summary>
    [ObservableProperty] bool _wasRenewed;

    /// <summary>True once this computer let its key go and made a new one.</summary>
    [ObservableProperty] bool _keyReplaced;

    /// <summary>The site failure the pairing stopped on, if any.</summary>
    [ObservableProperty] SiteFailure? _siteProblem;

    public bool IsError => SiteProblem != null;

    public string ErrorHeading => SiteProblem?.Heading ?? string.Empty;

    public string ErrorExplanation =>
        SiteProblem is { } problem ? problem.Explanation + " Enter tries again; Esc goes back." : string.Empty;

    public string ErrorDetail => SiteProblem?.Detail ?? string.Empty;

    public bool ShowPairingHeadline => HasCode;

    public string PairingNote =>
        "This register's pairing code is " + PairingCode + " - not the code to type. Keystone's site gives that code once it answers.";

    public string CodeLine => "Code to type on Keystone's site: " + Spelled(Code);

    public string PairingLine => "This register's pairing code: " + Spelled(PairingCode) + ". " + PairingCheck;

    /// <summary>Where and until when the code can be typed. Empty before the first ask returns.</summary>
    public string WhereLine =>
        ApproveAt.Length == 0
            ? string.Empty
            : $"On any computer or phone, sign in at {ApproveAt} as the owner and type this code."
              + (GoodUntil.Length > 0 ? $" It works {GoodUntil}." : string.Empty);

    /// <summary>The activation the site approved; null until then.</summary>
    public Activation? Activated { get; private set; }

    /// <summary>The error the pairing failed on, if any.</summary>
    public Exception? Failure { get; private set; }

    /// <summary>Starts asking the site, when the dialog is at a stage that can start over.</summary>
    public void Begin()
    {
        if (IsSite && Stage is ActivationStage.Ready or ActivationStage.Stopped
                           or ActivationStage.NoSeat or ActivationStage.EmailUnconfirmed)
            Running = RunAsync();
    }

    /// <inheritdoc />
    protected override string AcceptLabel => IsStandIn ? "Activate (stand-in)" : "Retry";

    /// <inheritdoc />
    protected override bool OnAccepting() => Activated != null;

    /// <inheritdoc />
    protected override IReadOnlyList<RailAction> BuildActions()
    {
        if (IsStandIn)
            return
            [
                new RailAction("Enter", AcceptLabel, new AsyncRelayCommand(ActivateStandInAsync), RailTone.Primary, true, null)
                {
                    Help = "Activates this register with the developer stand-in: no account and nothing paid for, and a development licence only a development build accepts - not Keystone's sign-in.",
                },
                new RailAction("Esc", "Back", new RelayCommand(Cancel), RailTone.Normal, true, null)
                {
                    Help = "Goes back to the three choices.",
                },
            ];

        // Enter is enabled in the same stages Begin accepts except Ready. Ready is started by
        // calling Begin.
        return
        [
            new RailAction("Enter", AcceptLabel,
                new RelayCommand(Begin, () => Stage is ActivationStage.Stopped or ActivationStage.NoSeat or ActivationStage.EmailUnconfirmed),
                RailTone.Primary, true, null)
            {
                Help = "Asks Keystone's site again for a code: after Keystone's server could not be reached, the last code was refused or ran out, the shop's account paid for no more registers, or the owner's email was not confirmed yet.",
            },
            new RailAction("F5", "New code",
                new RelayCommand(Renew, () => Stage is ActivationStage.Waiting or ActivationStage.NoSeat
                    or ActivationStage.EmailUnconfirmed or ActivationStage.WrongKind),
                RailTone.Normal, true, null)
            {
                Help = "Asks Keystone's site for a new code in place of the one on screen, and keeps waiting for the owner. A code is renewed by itself when it runs out; this is for one the owner cannot use.",
            },
            new RailAction("Esc", "Back", new RelayCommand(Cancel), RailTone.Normal, true, null)
            {
                Help = "Stops waiting and goes back to the three choices; nothing is activated.",
            },
            new RailAction("S", "Sign in",
                new RelayCommand(() => Open(SignInLink, "the sign-in page"), () => SignInLink != null),
                RailTone.Normal, false, null)
            {
                Help = "Opens Keystone's site in your browser to sign in as the shop owner; this register is then waiting there to approve. The password and two-step code are typed only on the site.",
            },
            new RailAction("C", "Create my account",
                new RelayCommand(() => Open(SignUpLink, "the sign-up page"), () => SignUpLink != null),
                RailTone.Normal, false, null)
            {
                Help = "Opens Keystone's site in your browser to create your company's account, free for 60 days; this register is then waiting there to approve once you sign in and confirm your email.",
            },
        ];
    }

    /// <summary>Opens one of the site's own pages in the browser, or says how to get there when it cannot.</summary>
    void Open(Uri? page, string what)
    {
        // Only pages SitePages.IsOurs accepts are opened. Otherwise, or when the browser fails,
        // the sign-in step is shown with its first letter lowered ("Go to" becomes "go to").
        LinkProblem = page != null && SitePages.IsOurs(page) && _desktop.OpenLink(page)
            ? string.Empty
            : $"Your browser could not open {what}. On any computer or phone, {char.ToLowerInvariant(ElsewhereStepOne[0])}{ElsewhereStepOne[1..]}, then follow the steps below.";
    }

    /// <summary>Asks the site for a new code in place of the one on screen.</summary>
    public void Renew()
    {
        // The code on screen is passed as the one being replaced, so the record names it and
        // WasRenewed is set.
        if (IsSite && Stage is ActivationStage.Waiting or ActivationStage.NoSeat
                           or ActivationStage.EmailUnconfirmed or ActivationStage.WrongKind)
            Running = RunAsync(Code);
    }

    /// <summary>Activates against the developer stand-in: one ask and one poll.</summary>
    async Task ActivateStandInAsync()
    {
        ActivationPoll poll;
        try
        {
            var ticket = await _activation.StartAsync(new ActivationRequest(_kind, _signer.Identity.PublicKey), _signer, CancellationToken.None);
            poll = await _activation.PollAsync(ticket, _signer, _now(), CancellationToken.None);
        }
        catch (Exception e)
        {
            Fail(e);
            return;
        }
        if (poll.Activation is { } done)
        {
            Activated = done;
            Stage = ActivationStage.Approved;
            Accept();
        }
    }

    /// <summary>
    /// Fail closes the dialog with Failure set. Activated stays null, so OnAccepting refuses.
    /// </summary>
    void Fail(Exception problem)
    {
        Failure = problem;
        Stage = ActivationStage.Stopped;
        Cancel();
    }

    /// <summary>Runs one ask, cancelling the one before it.</summary>
    async Task RunAsync(string? renewing = null)
    {
        // Only one run polls at a time. The earlier run is cancelled before its source is
        // replaced, and its loop ends at its next await or check.
        _run?.Cancel();
        _run?.Dispose();
        _run = new CancellationTokenSource();
        // The token is captured here so the filter below tests this run's own token. Any other
        // OperationCanceledException, such as one not caused by closing or a newer run, reaches
        // Fail instead of being swallowed.
        var cancel = _run.Token;
        try
        {
            await AskAsync(renewing, cancel);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
        }
        catch (Exception e)
        {
            Fail(e);
        }
    }

    /// <summary>Asks the site for a code and polls it until the owner approves it or the pairing stops.</summary>
    async Task AskAsync(string? renewing, CancellationToken cancel)
    {
        Problem = null;
        SiteProblem = null;
        // A fresh ask clears the screen. A renewal keeps the old code visible until the new one
        // arrives.
        if (renewing == null)
        {
            Code = string.Empty;
            GoodUntil = string.Empty;
            WasRenewed = false;
        }
        Asking();
        Status = renewing == null ? "Asking Keystone's site for a code..." : "Asking Keystone's site for a new code...";

        ActivationTicket? started;
        try
        {
            started = await StartOrKeepAsync(cancel);
        }
        catch (ActivationException e)
        {
            Stop(e.Message, e.Failure, e);
            return;
        }
        // Null means StartOrKeepAsync found an approved code and has already taken the approval.
        if (started is not { } ticket)
            return;

        // The ask may have been superseded while awaiting. Checking here keeps a cancelled run
        // from writing its code over a newer run's screen.
        cancel.ThrowIfCancellationRequested();
        // A ticket already in _shown is one kept after the site said the key was taken. Showing it
        // again is not a renewal, so nothing is recorded as replaced.
        Show(ticket, _shown.Contains(ticket) ? null : renewing);
        Stage = ActivationStage.Waiting;
        RefreshActions();
        Status = "Waiting for you to approve it on the site.";

        var wait = Every(ticket);
        ActivationPoll poll;
        while (true)
        {
            // Every poll, the first included, comes after one full interval.
            await _delay(wait, cancel);
            poll = await _activation.PollAsync(ticket, _signer, _now(), cancel);
            cancel.ThrowIfCancellationRequested();
            // A NoAnswer poll leaves GoodUntil as it is, or cleared below once past the end. Any
            // real answer puts it back.
            if (poll.State != ActivationState.NoAnswer)
                GoodUntil = Until(ticket);

            if (poll.State == ActivationState.Waiting)
            {
                wait = Every(ticket);
                // While the site reports approval but still answers Waiting, its own message
                // replaces the waiting line.
                Status = poll.SiteApproved ? poll.Message : "Waiting for you to approve it on the site.";
                SayLicenceNotTaken(poll);
                // Waiting after NoSeat, EmailUnconfirmed or WrongKind means the owner dealt with
                // it, so the problem is cleared.
                if (Stage is ActivationStage.NoSeat or ActivationStage.EmailUnconfirmed or ActivationStage.WrongKind)
                {
                    Problem = null;
                    Stage = ActivationStage.Waiting;
                    RefreshActions();
                }
                continue;
            }

            if (poll.State is ActivationState.NoSeat or ActivationState.EmailUnconfirmed or ActivationState.WrongKind)
            {
                wait = Every(ticket);
                var stage = poll.State switch
                {
                    ActivationState.NoSeat => ActivationStage.NoSeat,
                    ActivationState.WrongKind => ActivationStage.WrongKind,
                    _ => ActivationStage.EmailUnconfirmed,
                };
                // These states keep polling the same code. A repeated answer changes nothing, so
                // the screen is not refreshed again.
                if (Stage == stage)
                    continue;
                Problem = poll.Message;
                Status = poll.Message;
                Stage = stage;
                RefreshActions();
                continue;
            }

            if (poll.State == ActivationState.NoAnswer)
            {
                // Backoff doubles while the site is unreachable, up to LongestPoll. With a
                // 5-second interval the waits are 10, 20, 30, 30... Any answer resets the wait to
                // the ticket's interval.
                wait = wait * 2 > LongestPoll ? LongestPoll : wait * 2;
                var why = poll.Failure is { } failure
                    ? "Can't reach Keystone's server just now: " + failure.Heading + "."
                    : poll.Message;
                // MaxValue marks a code with no end. Past its end the site still can't be asked
                // for a new one, so polling goes on. A later Expired answer then takes the renewal
                // path below.
                if (ticket.ExpiresAt != DateTimeOffset.MaxValue && _now() >= ticket.ExpiresAt)
                {
                    GoodUntil = string.Empty;
                    Status = why + " " + MayHaveRunOut;
                    continue;
                }
                Status = GoodUntil.Length > 0
                    ? why + " Still trying - the code stays good " + GoodUntil + "."
                    : why + " Still trying.";
                continue;
            }

            if (poll.State == ActivationState.Approved && poll.Activation is { } done)
            {
                TakeApproval(done);
                return;
            }

            if (poll.State == ActivationState.Refused)
            {
                Stop("The owner refused this register on Keystone's site. Enter asks for a new code.");
                return;
            }

            // Only Expired goes on to renewal. Every other state leaves the loop for the
            // revoked-key check and Stop.
            if (poll.State != ActivationState.Expired)
                break;

            // The stage before the renewal is kept so a failed renewal puts back NoSeat,
            // EmailUnconfirmed or WrongKind rather than leaving Asking.
            var was = Stage;
            Asking();
            ActivationTicket? renewed;
            try
            {
                renewed = await StartOrKeepAsync(cancel);
            }
            catch (ActivationException e) when (!e.AlreadyActivated)
            {
                wait = wait * 2 > LongestPoll ? LongestPoll : wait * 2;
                Stage = was;
                RefreshActions();
                Status = e.Failure is { } failure
                    ? "The code ran out, and Keystone's server can't be reached for a new one just now: " + failure.Heading + ". Still trying."
                    : "The code ran out, and Keystone's site gave no new one: " + e.Message + " Still trying.";
                continue;
            }
            catch (ActivationException e)
            {
                Stop(e.Message, e.Failure, e);
                return;
            }
            // Null means the approval was taken while looking up earlier codes.
            if (renewed == null)
                return;

            cancel.ThrowIfCancellationRequested();
            var replaced = ticket.UserCode;
            // A renewal can return a code shown earlier, kept by StartOrKeepAsync. That is not
            // reported as a replacement.
            var kept = _shown.Contains(renewed);
            ticket = renewed;
            Show(ticket, kept ? null : replaced);
            Stage = ActivationStage.Waiting;
            RefreshActions();
            wait = Every(ticket);
            Status = "Waiting for you to approve it on the site.";
        }

        // The recursion below starts a fresh ask with the new key. It is bounded because
        // _keysLetGo is never reset, so at most MostKeysLetGo replacements happen per dialog.
        if (poll.KeyRevoked)
        {
            Asking();
            if (await LetKeyGoAsync(cancel))
            {
                Status = "Keystone's site put this computer's key out of use: asking again with a new one...";
                await AskAsync(null, cancel);
                return;
            }
        }
        Stop(poll.Message, poll.Failure);
    }

    void Asking()
    {
        Stage = ActivationStage.Asking;
        RefreshActions();
    }

    void TakeApproval(Activation done)
    {
        // Only a dialog allowed to let its key go reports the key as taken.
        _keyToLetGo?.Taken();
        Activated = done;
        Stage = ActivationStage.Approved;
        Status = "Added by the owner.";
        Accept();
    }

    /// <summary>Writes the poll's licence message to the error log, once per message.</summary>
    void SayLicenceNotTaken(ActivationPoll poll)
    {
        // HashSet.Add returns false for a message already logged, so each distinct text is written
        // once per dialog.
        if (poll.LicenceNotTaken is not { } message || !_licenceNotTakenSaid.Add(message)) return;
        _errors?.Write("Activation on Keystone's site", message, new ActivationException(message));
    }

    /// <summary>
    /// Asks the site for a code. When the site says this key is already taken, the codes this dialog showed are looked
    /// up again (newest first): an approved one completes the pairing (null is returned), a live one is kept, and when
    /// none is live the key is let go of and the ask repeated with the new one.
    /// </summary>
    async Task<ActivationTicket?> StartOrKeepAsync(CancellationToken cancel)
    {
        while (true)
        {
            try
            {
                return await _activation.StartAsync(new ActivationRequest(_kind, _signer.Identity.PublicKey), _signer, cancel);
            }
            catch (ActivationException e) when (e.AlreadyActivated)
            {
                // Enumerable.Reverse leaves _shown in order. ToList snapshots it, so the newest
                // code is tried first.
                foreach (var shown in Enumerable.Reverse(_shown).ToList())
                {
                    var poll = await _activation.PollAsync(shown, _signer, _now(), cancel);
                    cancel.ThrowIfCancellationRequested();
                    if (poll.State == ActivationState.Approved && poll.Activation is { } done)
                    {
                        TakeApproval(done);
                        return null;
                    }
                    // Any state but Refused, Expired or Failed counts as live, NoAnswer included.
                    // That code is kept instead of a new key being made.
                    if (poll.State is not (ActivationState.Refused or ActivationState.Expired or ActivationState.Failed))
                    {
                        SayLicenceNotTaken(poll);
                        return shown;
                    }
                }
                // With no key to let go, or the limit reached, the site's original
                // AlreadyActivated exception goes to the caller, which stops on it.
                if (!await LetKeyGoAsync(cancel))
                    throw;
                // The loop asks again with the new key. _shown was cleared, so codes of the old
                // key are never looked up again.
                Status = "Keystone's site had already taken this computer's key: asking again with a new one...";
            }
        }
    }

    /// <summary>The ticket's poll interval, at least one second.</summary>
    static TimeSpan Every(ActivationTicket ticket) =>
        ticket.PollEvery < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : ticket.PollEvery;

    /// <summary>Lets this computer's key go and makes a new one, at most <see cref="MostKeysLetGo"/> times.</summary>
    async Task<bool> LetKeyGoAsync(CancellationToken cancel)
    {
        // The count lives for the whole dialog, across Enter and F5 runs, not per run.
        if (_keyToLetGo is not { } key || _keysLetGo >= MostKeysLetGo)
            return false;
        _keysLetGo++;
        // Codes shown so far belong to the old key.
        _shown.Clear();
        var old = _signer.Identity.PairingCode;

        PairingRelease released;
        try
        {
            released = await _activation.ReleaseAsync(_signer, cancel);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            _errors?.Write("Activation on Keystone's site", "The site could not be told that this computer is letting its key go.", e);
            // A release the site could not be told of does not stop the replacement. The key is
            // still let go here and the outcome reads "could not be told".
            released = PairingRelease.NoAnswer;
        }

        // The properties raised below are computed from _signer.Identity, so they must be raised
        // again once the key changes.
        var renewed = key.LetGo("Keystone's site holds the key as a register already, and no setup on this computer finished with it");
        KeyReplaced = true;
        OnPropertyChanged(nameof(PairingCode));
        OnPropertyChanged(nameof(PairingCodeShown));
        OnPropertyChanged(nameof(PairingLine));
        OnPropertyChanged(nameof(PairingNote));
        OnPropertyChanged(nameof(Fingerprint));

        // A failing record is only logged. The key has already been replaced, so true is still
        // returned.
        try
        {
            if (_record is { } record)
            {
                var outcome = released switch
                {
                    PairingRelease.Released => "the site freed its pairing",
                    PairingRelease.Refused => "the site kept its record of it (the owner can take it out of use there)",
                    PairingRelease.OutOfUse => "the site had it out of use already",
                    _ => "the site could not be told",
                };
                record($"Activation on Keystone's site: the site had already taken this computer's key (pairing code {old}), so it was let go of - {outcome} - and this computer is now {renewed.PairingCode}.");
            }
        }
        catch (Exception e)
        {
            _errors?.Write("Activation on Keystone's site", "A key let go of could not be written to security.log.", e);
        }
        return true;
    }

    /// <summary>"until" and the ticket's end in local 12-hour form; empty for a code with no end.</summary>
    static string Until(ActivationTicket ticket) =>
        ticket.ExpiresAt == DateTimeOffset.MaxValue
            ? string.Empty
            : "until " + ticket.ExpiresAt.ToLocalTime().ToString("h:mm tt", CultureInfo.InvariantCulture);

    /// <summary>Puts a ticket's code on screen; <paramref name="replaced"/> is the code it replaces, if any.</summary>
    void Show(ActivationTicket ticket, string? replaced)
    {
        // Once set, WasRenewed stays true for this ask. Only a fresh ask clears it.
        WasRenewed = WasRenewed || replaced != null;
        // Moving the ticket to the end keeps _shown oldest first without duplicates. Past
        // MostCodesKept the oldest is dropped.
        _shown.Remove(ticket);
        _shown.Add(ticket);
        if (_shown.Count > MostCodesKept)
            _shown.RemoveAt(0);
        Code = ticket.UserCode;
        ApproveAt = ticket.ApproveAt;
        GoodUntil = Until(ticket);
        if (replaced == null)
            return;

        // NoSeat, EmailUnconfirmed and WrongKind were answers about the replaced code, so the new
        // one starts out waiting.
        if (Stage is ActivationStage.NoSeat or ActivationStage.EmailUnconfirmed or ActivationStage.WrongKind)
        {
            Problem = null;
            Stage = ActivationStage.Waiting;
            RefreshActions();
        }
        // A failing record is logged rather than thrown, so the ask carries on.
        try
        {
            _record?.Invoke($"Activation on Keystone's site: the code {replaced} was replaced by a new code, {ticket.UserCode}.");
        }
        catch (Exception e)
        {
            _errors?.Write("Activation on Keystone's site", "A renewed activation code could not be written to security.log.", e);
        }
    }

    /// <summary>A code spelled out character by character, one group per hyphen-separated part.</summary>
    static string Spelled(string code) =>
        string.Join(", ", code.Split('-').Select(group => string.Join(' ', group.ToCharArray())));

    /// <summary>Stops the pairing with a reason, logging a site failure.</summary>
    void Stop(string why, SiteFailure? failure = null, Exception? thrown = null)
    {
        // Clearing the code also clears the links and the QR matrix through OnCodeChanged.
        Code = string.Empty;
        GoodUntil = string.Empty;
        if (failure != null)
            _errors?.Write("Activation on Keystone's site", failure.Summary, thrown ?? new ActivationException(failure));
        SiteProblem = failure;
        Problem = why;
        Status = why;
        Stage = ActivationStage.Stopped;
        RefreshActions();
    }

    partial void OnCodeChanged(string value)
    {
        OnPropertyChanged(nameof(HasCode));
        OnPropertyChanged(nameof(ShowPairingHeadline));
        OnPropertyChanged(nameof(CodeLine));
        OnPropertyChanged(nameof(WhereLine));
        OnPropertyChanged(nameof(SignInLink));
        OnPropertyChanged(nameof(SignUpLink));
        LinkProblem = string.Empty;
        // The QR matrix follows the link: rebuilt for each new code, null with none. An old link
        // problem is cleared with it.
        QrModules = SignInLink is { } link ? QrCode.Modules(link.AbsoluteUri) : null;
        RefreshActions();
    }

    partial void OnApproveAtChanged(string value) => OnPropertyChanged(nameof(WhereLine));

    partial void OnGoodUntilChanged(string value) => OnPropertyChanged(nameof(WhereLine));

    partial void OnSiteProblemChanged(SiteFailure? value)
    {
        OnPropertyChanged(nameof(IsError));
        OnPropertyChanged(nameof(ErrorHeading));
        OnPropertyChanged(nameof(ErrorExplanation));
        OnPropertyChanged(nameof(ErrorDetail));
    }
}
