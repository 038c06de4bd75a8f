using System.Security.Cryptography;
using System.Text;
using JalmeTia.Core.Site;

namespace JalmeTia.Core.Security;

/// <summary>
/// The register's PIN users. Users are stored in company data, where every register sees the same ones.
/// The former cashier and admin pieces live here as adapters for existing screens and tests.
/// </summary>
public sealed class PinVault
{
    /// <summary>The v1 user ids, kept for records written before users had their own ids.</summary>
    public const string AdminId = "admin";
    public const string CashiersId = "cashiers";

    /// <summary>
    /// One lock guards the PIN file, the approvals and the user saves, so check-then-save steps
    /// cannot interleave.
    /// </summary>
    private readonly System.Threading.Lock _gate = new();
    private readonly ICredentialStore store;
    private readonly IClock clock;
    private readonly ISecurityLog? log;
    private readonly Func<string>? station;
    private readonly IUserRepository _users;
    private readonly Func<bool> _shared;
    private readonly Func<int> _lockAfterSetting;
    private int iterations;

    // Admin approvals typed here that check out, each kept until it runs out.
    private readonly Dictionary<string, AdminApprovalSigner> _approvals = new();
    private AdminApprovalSigner? _userApproval;

    public const string SharedPinMessage = "More than one person has this PIN. An admin must change one of them in Settings > Security, under Users.";

    public const string SharedAdminPinMessage =
        "This PIN is shared by more than one person; an admin must change one of them in Settings > Security.";

    public const string PinTakenMessage = "That PIN is already in use. Choose another.";
    private const string CryptoFailed =
        "This computer could not check the PIN (its cryptography failed). Nothing protected can be done.";

    public PinVault(ICredentialStore store, IClock clock, int iterations = PinHasher.DefaultIterations,
        ISecurityLog? log = null, Func<string>? station = null, IUserRepository? users = null,
        Func<bool>? sharedAdminPin = null, Func<int>? lockAfter = null)
    {
        this.store = store;
        this.clock = clock;
        this.iterations = iterations;
        this.log = log;
        this.station = station;
        _users = users ?? new InMemoryUserRepository();
        _shared = sharedAdminPin ?? (() => false);
        _lockAfterSetting = lockAfter ?? (() => 10);
    }

    public int Iterations => iterations;

    public const string ApprovalNeeded =
        "Type an admin PIN first: every change to a user needs one, and every register checks it.";

    public PinVault WithCompanyData(IUserRepository companyUsers, Func<string> stationName, Func<bool> oneSharedAdminPin,
        Func<int>? lockAfterWrongPins = null)
    {
        ArgumentNullException.ThrowIfNull(stationName);
        return new PinVault(store, clock, iterations, log, stationName, companyUsers, oneSharedAdminPin,
            lockAfterWrongPins ?? _lockAfterSetting)
        {
            ResetOffered = ResetOffered
        };
    }

    /// <summary>How many wrong PINs lock this register, the owner's setting; 0 is never.</summary>
    public int LockAfter
    {
        get
        {
            // If the setting cannot be read, the register falls back to 10 rather than to never
            // locking.
            try { return Lockout.LockAfter(_lockAfterSetting()); }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException or NotSupportedException)
            {
                return 10;
            }
        }
    }

    public void RecordLockAfterChange(int was, int now, string by)
    {
        lock (_gate)
        {
            Record($"wrong-PIN lock set to {now} (was {was}; 0 = never) - by {by}");
        }
    }

    public IUserRepository UserStore => _users;

    public bool SharedAdminPinMode => _shared();

    /// <summary>What went wrong reading the register's PIN file, or null when it reads.</summary>
    public string? Problem
    {
        get
        {
            try { store.Load(); return null; }
            catch (CredentialStoreException ex) { return Unreadable(ex); }
        }
    }

    public bool AdminPinSet => AdminCandidates().Count > 0;

    public bool SharedAdminPinSet => _users.All().Any(u => u.IsShared && u.Active);

    public TerminalLock? Lock => TryLoad()?.Lock;

    /// <summary>Whether the register is locked.</summary>
    public bool IsLocked => Lock is not null;

    public IReadOnlyList<UserInfo> Users
    {
        get
        {
            var state = TryLoad();
            var users = _users.All();
            var clashes = Current(state?.Clashes, users);
            var versions = _users.Versions();
            var apart = _users.Apart().GroupBy(a => a.UserId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => UserApartWords.Row(g.OrderByDescending(a => a.Field).First()), StringComparer.Ordinal);
            var list = new List<UserInfo>();
            // The shared admin record is never listed as a user.
            list.AddRange(users.Where(u => !u.IsShared).Select(u => Info(u) with
            {
                SharesPinWith = SharesWith(clashes, u.Id),
                PinUnreadable = PinDamaged(u),
                Version = versions.TryGetValue(u.Id, out var v) ? v : null,
                ChangedApart = apart.GetValueOrDefault(u.Id)
            }).OrderBy(u => u.Name, StringComparer.CurrentCultureIgnoreCase));
            return list;
        }
    }

    public IReadOnlyList<UserInfo> Cashiers => Users;

    public bool CanSignIn(string userId) =>
        _users.All().Any(u => u.Id == userId && u.Active && !u.IsShared);

    public IReadOnlyList<UserInfo> Admins
    {
        get
        {
            var list = new List<UserInfo>();
            list.AddRange(Users.Where(u => u.Role == UserRole.Admin && u.Active));
            return list;
        }
    }

    public PinCheck CheckAdmin(ReadOnlySpan<char> pin)
        => CheckAdmin(pin, false, "an unnamed prompt");

    public PinCheck CheckAdmin(ReadOnlySpan<char> pin, string prompt)
        => CheckAdmin(pin, false, prompt);

    /// <summary>
    /// Checks an admin PIN. A check that passes with <paramref name="approvesUserChanges"/> set
    /// also keeps that admin's approval for changes to users.
    /// </summary>
    public PinCheck CheckAdmin(ReadOnlySpan<char> pin, bool approvesUserChanges, string prompt = "an unnamed prompt")
    {
        lock (_gate)
        {
            if (!TryLoad(out var state, out var problem))
                return new PinCheck(PinCheckOutcome.Unavailable, problem);
            var candidates = AdminCandidates();
            if (candidates.Count == 0)
                return new PinCheck(PinCheckOutcome.NotSet, "There is no admin yet on this register.");

            var check = CheckAdminPin(state, candidates, pin, prompt);
            // The user-change approval is kept only when the caller asks for one. A plain check
            // still keeps the per-admin approval in CheckAdminPin.
            if (check.IsCorrect && approvesUserChanges
                && _users.All().FirstOrDefault(u => u.Id == check.Who!.Id) is { } who)
            {
                // Derived returns null when the record has no key or the PIN does not make its
                // public half. In that case any approval already in hand stays.
                var approval = Derived(who, pin, clock.Now);
                if (approval is not null)
                {
                    _userApproval?.Dispose();
                    _userApproval = approval;
                }
            }
            return check;
        }
    }

    public PinCheck CheckUser(string userId, ReadOnlySpan<char> pin, string prompt = "an unnamed prompt")
    {
        lock (_gate)
        {
            if (!TryLoad(out var state, out var problem))
                return new PinCheck(PinCheckOutcome.Unavailable, problem);
            // While the register is locked, no PIN is checked and nothing is counted. Only the
            // admin PIN path can lift the lock.
            var locked = state.Lock;
            if (locked is not null)
            {
                Record($"PIN typed at {prompt} while this register is locked - not checked");
                return new PinCheck(PinCheckOutcome.Locked, LockedMessage(locked));
            }
            var u = _users.All().FirstOrDefault(a => a.Id == userId);
            return u is not null && u.Active && !u.IsShared
                ? CheckSignInPin(state, u, pin, prompt)
                : new PinCheck(PinCheckOutcome.NotSet, "That user cannot sign in on this register.");
        }
    }

    public PinCheck CheckCashier(string userId, ReadOnlySpan<char> pin)
        => CheckUser(userId, pin, "an unnamed prompt");

    public PinCheck SignIn(ReadOnlySpan<char> pin, string prompt = "sign-in")
    {
        lock (_gate)
        {
        if (!TryLoad(out var state, out var problem))
            return new PinCheck(PinCheckOutcome.Unavailable, problem);
        var locked = state.Lock;
        if (locked is not null)
        {
            Record($"PIN typed at {prompt} while this register is locked - not checked");
            return new PinCheck(PinCheckOutcome.Locked, LockedMessage(locked));
        }

        var users = _users.All().Where(u => u.Active && !u.IsShared).ToList();
        if (users.Count == 0)
            return new PinCheck(PinCheckOutcome.NotSet, "There is nobody to sign in on this register.");

        var (matches, unreadable, damaged) = Matching(users, pin);
        if (damaged)
            return new PinCheck(PinCheckOutcome.Unavailable, CryptoFailed);

        // A damaged PIN is noted once per user and PIN mark. changedNote makes sure the note is
        // saved even on a successful sign-in.
        var noted = NoteDamaged(state, unreadable);
        var changedNote = noted != state;
        state = noted;

        if (matches.Count == 1)
        {
            // A right PIN clears only the in-a-row count. The window of failures in SignInFailures
            // stays, so a right PIN does not reset the hourly limit.
            if (state.Attempts.GetValueOrDefault(CashiersId)?.Failures > 0 || changedNote)
                store.Save(state with { Attempts = Without(state.Attempts, new[] { CashiersId }) });
            return new PinCheck(PinCheckOutcome.Correct, string.Empty, Info(matches[0]).ToOperator());
        }
        if (matches.Count > 1)
        {
            // The clash is stored before Refused saves the state, so the group is written together
            // with the counted failure.
            state = state with { Clashes = WithClash(state.Clashes, matches) };
            Record($"sign-in refused at {prompt}: the PIN typed is more than one user's ({string.Join(", ", matches.Select(m => m.Name))})");
        }

        return Refused(state, sharedPin: matches.Count > 1, prompt);
        }
    }

    /// <summary>
    /// Whether a PIN is already in use by someone here, for a Settings -> Users refusal that
    /// names the two colliding users instead of minting a second colliding PIN.
    /// </summary>
    public bool PinInUse(ReadOnlySpan<char> pin)
    {
        lock (_gate)
        {
        var active = new List<RegisterUser>();
        active.AddRange(_users.All().Where(u => u.Active));
        var (matches, _, damaged) = Matching(active, pin);
        if (damaged)
            throw new InvalidOperationException(CryptoFailed);
        return matches.Count > 0;
        }
    }

    /// <summary>
    /// How a PIN is named in the security log so two lines about the same PIN can be
    /// counted without writing the PIN itself: enough to tell them apart, not enough to use.
    /// </summary>
    public static string PinMark(string storedPin)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(storedPin ?? string.Empty))).Substring(0, 16);

    public IReadOnlyList<IReadOnlyList<UserInfo>> PinClashes
    {
        get
        {
            var clashes = new List<IReadOnlyList<UserInfo>>();
            clashes.AddRange(Current(TryLoad()?.Clashes, _users.All()).Select(share =>
            {
                var list = new List<UserInfo>();
                list.AddRange(share.Select(Info));
                return (IReadOnlyList<UserInfo>)list;
            }));
            return clashes;
        }
    }

    /// <summary>The wait on one account, for a screen that tells <c>Wait 4s</c> before it hears a PIN.</summary>
    public TimeSpan WaitFor(string accountId)
    {
        var state = TryLoad();
        var current = state?.Attempts.GetValueOrDefault(accountId);
        return current is null ? TimeSpan.Zero : Lockout.Remaining(current, clock.Now);
    }

    public UserInfo AddUser(string name, UserRole role, ReadOnlySpan<char> pin)
    {
        var clean = CleanName(name);
        ThrowIfBad(pin);
        var hashed = HashOrThrow(pin);
        lock (_gate)
        {
            var all = _users.All();
            if (all.Any(u => !u.IsShared && string.Equals(u.Name, clean, StringComparison.CurrentCultureIgnoreCase)))
                throw new ArgumentException($"There is already a user called {clean}.", nameof(name));
            ThrowIfPinTaken(all, pin, exceptId: null);
            // This is read before the save, so UnlockIfFirstAdmin can tell whether this user is
            // the first admin.
            var hadAdmin = AdminCandidates().Count > 0;
            var user = new RegisterUser($"u-{Guid.NewGuid():N}", clean, role, hashed, true,
                role == UserRole.Admin ? ApprovalOrThrow(pin) : null);
            // The proof is taken before the new user exists. With no admin yet this is the NoAdmin
            // signer.
            _users.Save(user, ProofFor());
            // The first admin's own approval is kept, so the next change can be signed without
            // typing the PIN again.
            KeepFirstAdminsApproval(AnyActiveAdminBut(user.Id), user, pin);
            Record($"user added: {clean} ({RoleText(role)})");
            UnlockIfFirstAdmin(hadAdmin);
            return Info(user);
        }
    }

    public UserInfo AddCashier(string name, ReadOnlySpan<char> pin) => AddUser(name, UserRole.Cashier, pin);

    public void UpdateUser(string userId, string name, bool active, Guid? shown = null)
    {
        var clean = CleanName(name);
        lock (_gate)
        {
            var all = _users.All();
            var user = Find(all, userId, shown);
            if (all.Any(u => u.Id != userId && !u.IsShared && string.Equals(u.Name, clean, StringComparison.CurrentCultureIgnoreCase)))
                throw new ArgumentException($"There is already a user called {clean}.", nameof(name));
            // Turning off the last admin is refused. Turning a user back on has to go through
            // TurnBackOn, because that re-checks a PIN for clashes.
            if (!active)
                ThrowIfLastAdmin(all, user);
            else if (!user.Active)
                throw new ArgumentException(
                    $"Turning {user.Name} back on takes a PIN: use Alt-T in Settings > Security.", nameof(active));
            _users.Save(user with { Name = clean, Active = active }, ProofFor(), shown);
            // Compared with the stored record, so a rename alone is not logged.
            if (user.Active != active)
                Record(active ? $"turned back on: {clean}" : $"turned off: {clean}");
        }
    }

    /// <summary>Turns a user back on with the PIN typed again.</summary>
    public void TurnBackOn(string userId, ReadOnlySpan<char> pin, Guid? shown = null)
    {
        ThrowIfBad(pin);
        var hashed = HashOrThrow(pin);
        lock (_gate)
        {
            var all = _users.All();
            var user = Find(all, userId, shown);
            if (user.Active)
                throw new ArgumentException($"{user.Name} is on already.", nameof(userId));
            // The user's own id is left out, so typing back their old PIN is not refused as taken.
            ThrowIfPinTaken(all, pin, userId);
            var hadAdmin = AdminCandidates().Count > 0;
            _users.Save(user with
            {
                Pin = hashed, Active = true,
                Approval = user.Role == UserRole.Admin ? ApprovalOrThrow(pin) : null
            }, ProofFor(), shown);
            Record($"turned back on, with a PIN typed again: {user.Name}");
            UnlockIfFirstAdmin(hadAdmin);
        }
    }

    public void UpdateCashier(string userId, string name, bool active)
        => UpdateUser(userId, name, active);

    /// <summary>Makes a user an admin, with a new PIN.</summary>
    public void MakeAdmin(string userId, ReadOnlySpan<char> newPin, Guid? shown = null)
    {
        ThrowIfBad(newPin);
        var hashed = HashOrThrow(newPin);
        lock (_gate)
        {
            var all = _users.All();
            var user = Find(all, userId, shown);
            ThrowIfPinTaken(all, newPin, userId);
            var hadAdmin = AdminCandidates().Count > 0;
            _users.Save(user with
            {
                Role = UserRole.Admin, Pin = hashed, Active = true,
                Approval = ApprovalOrThrow(newPin)
            }, ProofFor(), shown);
            Record($"made admin: {user.Name}");
            UnlockIfFirstAdmin(hadAdmin);
        }
    }

    public void MakeCashier(string userId, Guid? shown = null)
    {
        lock (_gate)
        {
            var all = _users.All();
            var user = Find(all, userId, shown);
            // Demoting the last non-shared active admin is refused, the same rule as for turning
            // one off.
            ThrowIfLastAdmin(all, user);
            _users.Save(user with { Role = UserRole.Cashier }, ProofFor(), shown);
            Record($"made cashier: {user.Name}");
        }
    }

    /// <summary>Keeps a user as it is here, answering the question an edit made on another register prompted.</summary>
    public void KeepAsItIs(string userId, Guid? shown = null) => KeepAsItIsCore(userId, shown);

    /// <summary>
    /// Records the decision on a change another register made that this one would not take,
    /// signed by the admin approval in hand.
    /// </summary>
    public void SettleDispute(string listed, string counterpart, bool take, string stationName, string said)
        => SettleDispute(listed, counterpart, take, stationName, said, null);

    /// <summary>
    /// Settles a dispute under the admin approval in hand. When <paramref name="adminId"/> is given,
    /// the approval has to be that admin's.
    /// </summary>
    public void SettleDispute(string listed, string counterpart, bool take, string stationName, string said,
        string? adminId)
    {
        lock (_gate)
        {
            var approval = LatestApproval();
            if (approval is null)
                throw new InvalidOperationException(ApprovalNeeded);
            if (adminId is not null && approval.AdminId != adminId)
                throw new InvalidOperationException(
                    $"The admin PIN typed to approve this was {approval.AdminName}'s, and the answer is recorded as another admin's: answer again, typing the same admin's PIN both times.");
            var settlement = new UserDisputeSettlement(Guid.CreateVersion7(clock.Now), listed, counterpart,
                take, clock.Now, stationName, approval.AdminId, approval.AdminName);
            _users.SettleDispute(settlement, approval);
            Record($"settled a change to a user another register would not take: {said} - " +
                   $"{(take ? "the other register's change taken" : "kept as it is here")} (by {approval.AdminName}, admin PIN)");
        }
    }

    private void KeepAsItIsCore(string userId, Guid? shown)
    {
        lock (_gate)
        {
            var user = _users.All().FirstOrDefault(u => u.Id == userId)
                ?? throw new ArgumentException("There is no such user.", nameof(userId));
            // Saving the unchanged record under the version shown resolves the conflict in favour
            // of this register.
            _users.Save(user, ProofFor(), shown);
            Record($"kept as {(user.IsShared ? "it is" : "they are")} after changes on two registers apart: {
                (user.IsShared ? "the shared admin PIN" : $"{user.Name} ({RoleText(user.Role)}{(user.Active ? "" : ", turned off")})")}");
        }
    }

    /// <summary>Sets a user's own PIN (Settings -> Users), refusing one that is someone else's already.</summary>
    public void SetUserPin(string userId, ReadOnlySpan<char> pin, Guid? shown = null)
    {
        ThrowIfBad(pin);
        var hashed = HashOrThrow(pin);
        lock (_gate)
        {
            var all = _users.All();
            var user = Find(all, userId, shown);
            ThrowIfPinTaken(all, pin, userId);
            _users.Save(user with
            {
                Pin = hashed, Approval = user.Role == UserRole.Admin ? ApprovalOrThrow(pin) : null
            }, ProofFor(), shown);
            Record($"PIN changed: {user.Name}");
        }
    }

    /// <summary>Users on this register whose PIN can be set afresh: the shared admin PIN once it is on.</summary>
    public IReadOnlyList<UserInfo> ResettableUsers
    {
        get
        {
            var list = new List<UserInfo>();
            list.AddRange(_users.All().Where(u => u.Active && (!u.IsShared || SharedAdminPinMode)).Select(Info)
                .OrderBy(u => u.Role == UserRole.Admin ? 0 : 1).ThenBy(u => u.Name, StringComparer.CurrentCultureIgnoreCase));
            return list;
        }
    }

    /// <summary>
    /// Sets a user's PIN on the site's word: the grant it signed is the proof for the change.
    /// The same guard as a typed-in PIN applies - not one in use already - and the count of
    /// wrong admin PINs from before is cleared.
    /// </summary>
    public void ResetPinOnGtWord(string userId, ReadOnlySpan<char> pin,
        JalmeTia.Core.Site.SignedText grant, string who)
    {
        ArgumentNullException.ThrowIfNull(grant);
        ThrowIfBad(pin);
        var hashed = HashOrThrow(pin);
        lock (_gate)
        {
            // The version is taken before the user is read, so one changed on this register
            // in between refuses this fix too rather than being written over.
            var versions = _users.Versions();
            var all = _users.All();
            var user = all.FirstOrDefault(u => u.Id == userId && (!u.IsShared || SharedAdminPinMode))
                ?? throw new ArgumentException("There is no such user.", nameof(userId));
            if (!user.Active)
                throw new ArgumentException($"{user.Name} is turned off: turn them back on in Settings > Security first.",
                    nameof(userId));
            ThrowIfPinTaken(all, pin, userId);

            var state = LoadOrThrow();
            // The site's grant is the proof for this save instead of an admin approval, because
            // the reset exists for a register where no admin PIN works.
            _users.Save(user with { Pin = hashed, Approval = user.Role == UserRole.Admin ? ApprovalOrThrow(pin) : null }, FixedUserSigner.SitePinReset(grant), versions.TryGetValue(userId, out var v) ? v : (Guid?)null);
            // The count from before stands in the way of a true PIN until the hour window clears it, so it goes now.
            store.Save(state with { Attempts = Without(state.Attempts, new[] { AdminId }) });
            Record($"{(user.IsShared ? "shared admin" : RoleText(user.Role))} PIN reset by {who}: {user.Name}");
        }
    }

    public void SetCashierPin(string userId, ReadOnlySpan<char> pin) => SetUserPin(userId, pin);

    /// <summary>Sets the shared admin PIN.</summary>
    public void SetSharedAdminPin(ReadOnlySpan<char> pin)
    {
        ThrowIfBad(pin);
        var hashed = HashOrThrow(pin);
        lock (_gate)
        {
            // The fixed id is left out, so setting the shared PIN to its current value is not
            // refused as taken.
            ThrowIfPinTaken(_users.All(), pin, "admin-shared");
            var hadAdmin = AdminCandidates().Count > 0;
            var user = new RegisterUser("admin-shared", "Admin", UserRole.Admin, hashed, true, ApprovalOrThrow(pin));
            _users.Save(user, ProofFor());
            KeepFirstAdminsApproval(AnyActiveAdminBut(user.Id), user, pin);
            Record("shared admin PIN set");
            UnlockIfFirstAdmin(hadAdmin);
        }
    }

    public void SetAdminPin(ReadOnlySpan<char> pin)
    {
        if (SharedAdminPinMode)
        {
            SetSharedAdminPin(pin);
            return;
        }
        var user = Admins.FirstOrDefault(a => a.Name == "Admin");
        if (user is not null)
        {
            SetUserPin(user.Id, pin);
            return;
        }
        // This branch runs only when no admin is named "Admin", so the "Admin 2" choice never
        // happens here.
        AddUser(Admins.Any(a => a.Name == "Admin") ? "Admin 2" : "Admin", UserRole.Admin, pin);
    }

    /// <summary>
    /// Clears the wrong-PIN counts and the lock after a PIN reset on the site's word -
    /// a line of its own in the log, so the reset says why it worked.
    /// </summary>
    public void ClearLockAfterGtReset()
    {
        lock (_gate)
        {
            var state = LoadOrThrow();
            store.Save(state with
            {
                Attempts = Without(state.Attempts, new[] { AdminId, CashiersId }), Lock = null,
                SignInFailures = null
            });
            Record(state.Lock is null
                ? "wrong-PIN counts cleared after a PIN reset on Norvane's site's word (--reset-admin-pin)"
                : "unlocked after a PIN reset on Norvane's site's word (--reset-admin-pin)");
        }
    }

    /// <summary>
    /// Copies the users out of a register's own pins.json into company data, when an older
    /// version of this software kept them there. Once company data keeps them durably, the
    /// older file's users are cleared.
    /// </summary>
    public int ImportLegacyUsers()
    {
        lock (_gate)
        {
        // Nothing is imported when the file is unreadable or when it holds no older users.
        if (!TryLoad(out var state, out _) || (state.AdminPin is null && state.Cashiers.Count == 0))
            return 0;
        IUserChangeSigner signer;
        // The signer is taken once for the whole import, so every user imported is signed by the
        // same approval.
        try { signer = ProofFor(); }
        catch (InvalidOperationException)
        {
            // Nobody on this register can approve the change yet, so the users cannot come over.
            return 0;
        }
        var all = _users.All();
        var imported = 0;
        if (state.AdminPin is { } pin)
        {
            // The id comes from the stored PIN, so importing again finds the same user.
            var id = "u-import-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(pin))).Substring(0, 16);
            if (all.All(u => u.Id != id))
            {
                // If another register already imported an "Admin", this one is named after the
                // station to tell the two apart.
                var name = all.Any(u => !u.IsShared && u.Name == "Admin") ? $"Admin ({station?.Invoke() ?? "register"})" : "Admin";
                _users.Save(new RegisterUser(id, name, UserRole.Admin, pin, true), signer);
                imported++;
            }
        }
        foreach (var c in state.Cashiers.Where(c => all.All(u => u.Id != c.Id)))
        {
            _users.Save(new RegisterUser(c.Id, c.Name, UserRole.Cashier, c.Pin, c.Active), signer);
            imported++;
        }
        if (imported > 0)
            Record($"imported {imported} user{(imported == 1 ? "" : "s")} from this register's pins.json into company data");
        // The older file is cleared only when company data keeps users durably. Otherwise clearing
        // it would lose them.
        if (_users.Durable)
            store.Save(state with { AdminPin = null, Cashiers = Array.Empty<CashierAccount>() });
        return imported;
        }
    }

    /// <summary>
    /// The admins whose PIN this register takes: the active shared admin PIN in shared mode,
    /// otherwise every active admin user.
    /// </summary>
    private List<RegisterUser> AdminCandidates()
    {
        var all = _users.All();
        // In shared mode only the shared PIN counts as admin. Otherwise every active non-shared
        // admin counts.
        return _shared()
            ? all.Where(u => u.IsShared && u.Active).ToList()
            : all.Where(u => !u.IsShared && u.Role == UserRole.Admin && u.Active).ToList();
    }

    /// <summary>
    /// Saving the first admin's PIN unlocks a register that had none and was locked - it had no
    /// way in before.
    /// </summary>
    private void UnlockIfFirstAdmin(bool hadAdmin)
    {
        // This runs only when there was no admin before and there is one now. It lifts a lock that
        // nobody could have unlocked.
        if (!hadAdmin && AdminCandidates().Count != 0)
        {
            var state = TryLoad();
            if (state?.Lock is null)
                return;
            store.Save(state with
            {
                Attempts = Without(state.Attempts, new[] { AdminId, CashiersId }), Lock = null,
                SignInFailures = null
            });
            Record("unlocked - a first admin was set (there was none)");
        }
    }

    private PinCheck CheckAdminPin(CredentialState state, List<RegisterUser> candidates, ReadOnlySpan<char> pin,
        string prompt)
    {
        var now = clock.Now;
        var attempts = state.Attempts.GetValueOrDefault(AdminId) ?? LockoutState.Clear;
        var waiting = Lockout.Remaining(attempts, now);
        if (waiting > TimeSpan.Zero)
        {
            Record($"admin PIN typed at {prompt} during the wait after wrong admin PINs - not checked");
            return new PinCheck(PinCheckOutcome.Waiting, $"Too many wrong admin PINs. Try again in {Lockout.Describe(waiting)}.");
        }

        RegisterUser? match = null; var unreadable = new List<RegisterUser>();
        foreach (var candidate in candidates)
        {
            var outcome = Verify(candidate.Pin, pin, out var correct, out var bad);
            if (outcome is not null) return outcome;
            if (bad) unreadable.Add(candidate);
            else if (correct) { match = candidate; break; }
        }
        var noted = NoteDamaged(state, unreadable);
        var changedNote = noted != state;
        state = noted;

        var current = Current(state.Clashes, _users.All());
        // A matching PIN that sits in a current clash group proves no single admin, so it is
        // refused even though the hash matched.
        if (match is not null && current
                .Any(share => share.Any(u => u.Id == match.Id)))
        {
            // Two users can still share a PIN - the users file was edited by hand, or
            // synced before the collision check existed - and a shared PIN proves no admin at all.
            Record($"admin PIN refused at {prompt}: {match.Name}'s PIN was found at sign-in to be another user's too");
            // A shared PIN adds to the admin wait count but not to the register's lock
            // (towardsLock false), and logged is true because the refusal line was already written
            // above.
            return WrongAdmin(state, attempts, now, NoUsableAdminPin(candidates, current) ? EveryAdminPinSharedMessage : SharedAdminPinMessage, prompt,
                logged: true, towardsLock: false);
        }

        if (match is not null)
        {
            // The PIN file is written only when something actually changes: counts to clear, a
            // lock to lift, or a newly noted damaged PIN.
            if (attempts.Failures != 0 || state.Lock is not null || changedNote
                || state.Attempts.GetValueOrDefault(CashiersId)?.Failures > 0)
                store.Save(state with
                {
                    Attempts = Without(state.Attempts, new[] { AdminId, CashiersId }),
                    Lock = null,
                    SignInFailures = state.Lock is null ? state.SignInFailures : null
                });
            var admin = Operator.Admin(match.Id, match.Name);
            if (state.Lock is not null)
                Record($"unlocked with the admin PIN ({match.Name})");
            // An older admin record gets its approval key here, and the approval is kept for that
            // record, so the public half matches what is now stored.
            KeepApproval(GivenApprovalKey(match, pin), pin, now);
            return new PinCheck(PinCheckOutcome.Correct, string.Empty, admin);
        }

        return WrongAdmin(state, attempts, now, "Wrong admin PIN.", prompt);
    }

    /// <summary>
    /// Said when this register has admin PINs but every one of them is somebody's synced
    /// user PIN: the admin is shown the ways out.
    /// </summary>
    public string EveryAdminPinSharedMessage =>
        "This PIN is shared by more than one person, so it can't be used as an admin PIN - and no other admin's PIN can be used on this register either. " +
        AdminPinWaysOut(ResetOffered());

    /// <summary>
    /// Whether sending a site a PIN to reset is even available, for the line about it. The app
    /// sets it to whatever its site address is worth; this assembly only reports it.
    /// </summary>
    public Func<bool> ResetOffered { get; set; } = () => false;

    /// <summary>
    /// What sets an admin PIN again when this register has only somebody's synced user PIN
    /// for admin: another register, or - where the site is configured - the site's reset.
    /// </summary>
    public static string AdminPinWaysOut(bool resetOffered)
        => "Give one of those people a new PIN on another register where an admin PIN still works" +
           " (it reaches this one when the two connect)" + (resetOffered
           ? ", or set a new admin PIN here with \"Forgot the admin PIN?\" - that needs the internet and the shop owner's sign-in on Norvane's site."
           : ". If no register has an admin PIN that works, ask Norvane.");

    /// <summary>
    /// This register has admin PINs, but every one of them is shared with another user or
    /// unreadable, so none of them can be used.
    /// </summary>
    public bool EveryAdminPinShared
    {
        get
        {
            lock (_gate)
            {
                var candidates = AdminCandidates();
                var clashes = Current(TryLoad()?.Clashes, _users.All());
                // Requires at least one real clash, so a register whose admin PINs are only
                // unreadable is not reported as all shared.
                return candidates.Any(a => clashes.Any(g => g.Any(u => u.Id == a.Id)))
                    && NoUsableAdminPin(candidates, clashes);
            }
        }
    }

    /// <summary>True when every candidate's PIN is shared this way - including a PIN
    /// this register can no longer even read, which for an admin is no PIN at all.</summary>
    private static bool NoUsableAdminPin(List<RegisterUser> candidates, List<List<RegisterUser>> clashes)
        => candidates.All(a => PinDamaged(a) || clashes.Any(g => g.Any(u => u.Id == a.Id)));

    private PinCheck WrongAdmin(CredentialState state, LockoutState attempts, DateTimeOffset now, string first, string prompt,
        bool logged = false, bool towardsLock = true)
    {
        // Failures counts wrong tries in a row, and the time of the latest try is what the wait is
        // measured from.
        var updatedAttempts = new LockoutState(attempts.Failures + 1, now);
        var withAttempt = state with
        {
            Attempts = new Dictionary<string, LockoutState>(state.Attempts) { [AdminId] = updatedAttempts }
        };
        var lockMessage = 0;
        // A wrong admin PIN counts towards the register's lock like a wrong sign-in PIN does;
        // a shared one does not.
        if (state.Lock is null && towardsLock)
        {
            var (counted, _, wasLeft, remaining) = CountTowardsLock(withAttempt, now);
            withAttempt = counted;
            lockMessage = wasLeft == 0 ? 0 : remaining;
        }
        // On the try that locks the register, the admin wait count is dropped, because the lock
        // takes over and the admin PIN then has to unlock it without an extra wait.
        var justLocked = state.Lock is null && withAttempt.Lock is not null;
        if (justLocked)
            withAttempt = withAttempt with { Attempts = Without(withAttempt.Attempts, new[] { AdminId }) };
        store.Save(withAttempt);
        if (!logged)
            Record($"admin PIN refused at {prompt} ({updatedAttempts.Failures} in a row on this register)");
        if (justLocked)
            RecordLock(withAttempt.Lock!, prompt);
        // This fires only on the third failure exactly, so the note that waits have started is
        // logged once per run of wrong tries.
        if (updatedAttempts.Failures == 3 && !justLocked)
            Record($"{3} wrong admin PINs - each further admin try now waits");
        if (justLocked && withAttempt.Lock is { } cleared)
            return new PinCheck(PinCheckOutcome.Locked, $"{first} {LockedMessage(cleared)}");
        var tries = Lockout.TriesLeft(updatedAttempts);
        var extra = lockMessage > 0
            ? $" {lockMessage} more wrong {(lockMessage == 1 ? "PIN locks" : "PINs lock")} this register until the admin PIN unlocks it."
            : string.Empty;
        return new PinCheck(PinCheckOutcome.Wrong,
            $"{first} {(tries > 0 ? $"After {tries} more, each try has to wait." : $"Wait {Lockout.Describe(Lockout.WaitAfter(updatedAttempts.Failures))} before the next try.")}{extra}");
    }

    private PinCheck CheckSignInPin(CredentialState state, RegisterUser user, ReadOnlySpan<char> pin, string prompt)
    {
        var attempts = state.Attempts.GetValueOrDefault(CashiersId) ?? LockoutState.Clear;
        var outcome = Verify(user.Pin, pin, out var correct, out var unreadable);
        if (outcome is not null) return outcome;
        // An unreadable stored PIN is refused and counts like a wrong one, and it is noted in the
        // log.
        if (unreadable)
            return Refused(NoteDamaged(state, new[] { user }), sharedPin: false, prompt);
        if (correct)
        {
            if (attempts.Failures > 0)
                store.Save(state with { Attempts = Without(state.Attempts, new[] { CashiersId }) });
            return new PinCheck(PinCheckOutcome.Correct, string.Empty, Info(user).ToOperator());
        }
        return Refused(state, sharedPin: false, prompt);
    }

    private (CredentialState State, LockoutState Attempt, int LockAfter, int WillLock) CountTowardsLock(CredentialState state, DateTimeOffset now)
    {
        var current = state.Attempts.GetValueOrDefault(CashiersId) ?? LockoutState.Clear;
        var updated = new LockoutState(current.Failures + 1, now);
        var attempts = new Dictionary<string, LockoutState>(state.Attempts) { [CashiersId] = updated };
        // Only the last 19 failures inside the budget window are kept, plus this one, so the list
        // holds at most 20 entries. A lock-after setting above 20 can therefore only be reached by
        // the in-a-row count.
        var window = Lockout.InBudgetWindow(state.SignInFailures, now).TakeLast(19)
            .Append(now).ToList();
        var lockAfter = LockAfter;
        // Zero means the register never locks. Otherwise it locks either on N wrong tries in a row
        // or on N failures inside the window. For example, with lockAfter 10, nine in a row
        // followed by a right PIN and then one wrong try locks through the window if all ten fall
        // within it.
        var locked = lockAfter == 0 ? null
            : updated.Failures >= lockAfter
                ? new TerminalLock(now, updated.Failures, null)
                : window.Count >= lockAfter
                    ? new TerminalLock(now, window.Count, Lockout.SignInBudgetWindow)
                    : null;
        // An existing lock is kept when no new one is made. WillLock is the nearer of the two
        // limits: with lockAfter 10, 3 in a row and 6 in the window, it is min(7, 4) = 4.
        return (state with { Attempts = attempts, SignInFailures = window, Lock = locked ?? state.Lock },
            Attempt: updated, lockAfter, WillLock: lockAfter == 0 ? 0 : Math.Min(lockAfter - updated.Failures, lockAfter - window.Count));
    }

    private void RecordLock(TerminalLock locked, string prompt)
        => Record(locked.Within is null
            ? $"locked - {locked.Reason} (at {prompt})"
            : $"locked - {locked.Reason} (at {prompt}; the hourly limit, which a right PIN does not reset)");

    private PinCheck Refused(CredentialState state, bool sharedPin, string prompt)
    {
        var now = clock.Now;
        var (counted, attempts, lockAfter, willLock) = CountTowardsLock(state, now);
        var first = sharedPin ? SharedPinMessage : "Wrong PIN.";
        if (counted.Lock is { } locked)
        {
            store.Save(counted);
            RecordLock(locked, prompt);
            return new PinCheck(PinCheckOutcome.Locked, $"{first} {LockedMessage(locked)}");
        }

        // Every refusal is saved, so counts and the window survive a restart.
        store.Save(counted);
        Record($"sign-in PIN refused at {prompt} ({attempts.Failures} in a row on this register{(lockAfter == 0 ? "; wrong PINs never lock it" : string.Empty)})");
        // A register whose owner turned the lock off says it without the locking sentence.
        return new PinCheck(sharedPin ? PinCheckOutcome.SharedPin : PinCheckOutcome.Wrong,
            lockAfter == 0
                ? first
                : $"{first} {willLock} more wrong {(willLock == 1 ? "PIN locks" : "PINs lock")} this register until the admin PIN unlocks it.");
    }

    /// <summary>
    /// The people whose stored PIN matches the one typed, with every one of them checked so the
    /// answer does not depend on order, those whose stored PIN cannot be read, and whether
    /// hashing failed. The checks run in parallel.
    /// </summary>
    private static (List<RegisterUser> Matching, List<RegisterUser> Unreadable, bool Damaged) Matching(
        IReadOnlyList<RegisterUser> people, ReadOnlySpan<char> pin)
    {
        // The span cannot be captured by the parallel loop, so the PIN is copied.
        var copy = pin.ToArray();
        // Each slot is written only by its own iteration, so the array needs no lock; the slot
        // codes are 0 no match, 1 match, 2 unreadable and 3 hashing failed.
        var found = new int[people.Count]; // 0 no match, 1 match, 2 unreadable, 3 hashing failed
        try
        {
            // Every user is checked rather than stopping at the first match, so a PIN that two
            // users share is always seen as a clash and never signs in as whichever user came
            // first.
            Parallel.For(0, people.Count, i =>
            {
                PinHash hash;
                try { hash = PinHash.Parse(people[i].Pin); }
                catch (FormatException) { found[i] = 2; return; }
                try { found[i] = PinHasher.Verify(copy, hash) ? 1 : 0; }
                catch (CryptographicException) { found[i] = 3; }
            });
        }
        finally
        {
            Array.Clear(copy); // the copy holds the PIN's digits
        }

        // Any hashing failure anywhere wins over the matches found, so a partial result is never
        // taken as an answer.
        return (people.Where((_, i) => found[i] == 1).ToList(),
                people.Where((_, i) => found[i] == 2).ToList(),
                found.Contains(3));
    }

    /// <summary>The stored groups, with the users sharing this PIN as a group that replaces any holding one of them.</summary>
    private static List<PinClash> WithClash(IReadOnlyList<PinClash> kept, List<RegisterUser> sharing)
    {
        var ids = sharing.Select(u => u.Id).ToHashSet(StringComparer.Ordinal);
        var list = new List<PinClash>();
        // Older groups holding any of these users are replaced, so one user never ends up in two
        // groups.
        list.AddRange((kept ?? Array.Empty<PinClash>()).Where(c => !c.UserIds.Any(ids.Contains)));
        list.Add(new PinClash(sharing.Select(u => u.Id).ToList(),
            sharing.Select(u => PinMark(u.Pin)).ToList()));
        return list;
    }

    /// <summary>
    /// The recorded groups of users found to share a PIN, worked out again against this register's
    /// own records: a user turned off, removed or with a changed PIN drops out, and a group left
    /// with fewer than two users is not shown.
    /// </summary>
    private static List<List<RegisterUser>> Current(IReadOnlyList<PinClash> kept, IReadOnlyList<RegisterUser> all)
    {
        var byId = all.Where(u => u.Active && !u.IsShared).ToDictionary(u => u.Id, StringComparer.Ordinal);
        var groups = new List<List<RegisterUser>>();
        foreach (var clash in kept ?? Array.Empty<PinClash>())
        {
            // Each member is kept only while their stored PIN still has the mark recorded for the
            // clash, so changing one PIN breaks the group.
            var group = clash.UserIds.Zip(clash.PinMarks)
                .Select(m => { return byId.TryGetValue(m.First, out var u) && PinMark(u.Pin) == m.Second ? u : null; })
                .OfType<RegisterUser>().ToList();
            if (group.Count > 1)
                groups.Add(group);
        }
        return groups;
    }

    /// <summary>Whether this register can no longer even read the user's PIN.</summary>
    private static bool PinDamaged(RegisterUser user)
    {
        try { PinHash.Parse(user.Pin); return false; }
        catch (FormatException) { return true; }
    }

    /// <summary>
    /// Noted in the log the first time each unreadable PIN is met, the way a clash is, so it
    /// can be seen why nobody can sign in as that user. A user's changed PIN is a new mark and
    /// gets a fresh note.
    /// </summary>
    private CredentialState NoteDamaged(CredentialState state, IReadOnlyCollection<RegisterUser> damaged)
    {
        var noted = state.DamagedNoted ?? Array.Empty<DamagedPin>();
        // The key is id and PIN mark, so a user given a new PIN that is also damaged is noted
        // again.
        var fresh = damaged.Where(u => !noted.Contains(new DamagedPin(u.Id, PinMark(u.Pin)))).ToList();
        if (fresh.Count == 0)
            return state;
        foreach (var user in fresh)
            Record($"a stored PIN is unreadable: {user.Name} - it matches nothing until an admin gives them a new PIN (Settings > Security)");
        return state with
        {
            DamagedNoted = new List<DamagedPin>(noted).Concat(fresh.Select(u => new DamagedPin(u.Id, PinMark(u.Pin)))).ToList()
        };
    }

    /// <summary>
    /// The names of every other user sharing this one's PIN: the Users screen's warning line.
    /// Null when nobody else shares it.
    /// </summary>
    private static string? SharesWith(List<List<RegisterUser>> clashes, string userId)
    {
        var group = clashes.FirstOrDefault(g => g.Any(u => u.Id == userId));
        return group is null ? null
            : string.Join(", ", group.Where(u => u.Id != userId).Select(u => u.Name).Order(StringComparer.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Checks a PIN against a stored hash. Null when the check ran, with <paramref name="correct"/>
    /// and <paramref name="unreadable"/> set; otherwise the result to give when hashing failed.
    /// </summary>
    private static PinCheck? Verify(string storedPin, ReadOnlySpan<char> pin, out bool correct, out bool unreadable)
    {
        correct = false;
        unreadable = false;
        PinHash hash;
        try { hash = PinHash.Parse(storedPin); }
        catch (FormatException) { unreadable = true; return null; }
        try
        {
            correct = PinHasher.Verify(pin, hash);
            return null;
        }
        catch (CryptographicException)
        {
            return new PinCheck(PinCheckOutcome.Unavailable, CryptoFailed);
        }
    }

    /// <summary>
    /// Refuses a PIN another person already types. The PIN screen takes any PIN PinRules passes and
    /// never asks who it is for, so a second user's PIN through here would be one the machine quietly
    /// mistook for the first's.
    /// </summary>
    private static void ThrowIfPinTaken(IReadOnlyList<RegisterUser> all, ReadOnlySpan<char> pin, string? exceptId)
    {
        var active = new List<RegisterUser>();
        active.AddRange(all.Where(u => u.Active && u.Id != exceptId));
        var (matches, _, damaged) = Matching(active, pin);
        if (damaged)
            throw new InvalidOperationException(CryptoFailed);
        if (matches.Count > 0)
            throw new ArgumentException(PinTakenMessage, nameof(pin));
    }

    private static void ThrowIfLastAdmin(IReadOnlyList<RegisterUser> all, RegisterUser user)
    {
        if (user.Role == UserRole.Admin && user.Active && !user.IsShared && all.Count(u => !u.IsShared && u.Role == UserRole.Admin && u.Active) == 1)
            throw new ArgumentException($"{user.Name} is the last admin. Add another admin first.", nameof(user));
    }

    private static RegisterUser Find(IReadOnlyList<RegisterUser> all, string userId)
        => all.FirstOrDefault(u => u.Id == userId && !u.IsShared)
        ?? throw new ArgumentException("There is no such user.", nameof(userId));

    private RegisterUser Find(IReadOnlyList<RegisterUser> all, string userId, Guid? shown)
    {
        var user = Find(all, userId);
        // A version that differs from the one the screen showed means another change came in
        // meanwhile, and this change is refused.
        if (shown is { } seen && _users.Versions().TryGetValue(userId, out var now) && now != seen)
            throw new UserChangedMeanwhileException(user.Name);
        return user;
    }

    private static UserInfo Info(RegisterUser u) => new(u.Id, u.Name, u.Role, u.Active);
    private static string RoleText(UserRole role) => role == UserRole.Admin ? AdminId : "cashier";

    private static string LockedMessage(TerminalLock locked)
        => $"This register is locked ({locked.Reason}). Only the admin PIN unlocks it.";

    private void Record(string what) => log?.Record(new SecurityEvent(clock.Now, station?.Invoke() ?? string.Empty, what));

    /// <summary>How long a typed approval stays usable.</summary>
    public static readonly TimeSpan ApprovalWindow = TimeSpan.FromMinutes(2);

    // -- Approvals in hand -------------------------------------------------

    /// <summary>
    /// Takes the approval an admin just typed for <paramref name="adminId"/>.
    /// It leaves the vault so it answers for only one action, and so it is disposed
    /// in every branch the caller takes with it.
    /// </summary>
    public AdminApprovalSigner? TakeApproval(string adminId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adminId);
        lock (_gate)
        {
            // Stale approvals are dropped before the lookup, so one older than ApprovalWindow, or
            // dated in the future after a clock change, is never handed out.
            DropStaleApprovals(clock.Now);
            // Removing the approval hands ownership to the caller, who has to dispose it. The same
            // approval cannot be taken twice.
            return _approvals.Remove(adminId, out var approval) ? approval : null;
        }
    }

    public bool ApprovalWaiting(string adminId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adminId);
        lock (_gate)
        {
            DropStaleApprovals(clock.Now);
            return _approvals.ContainsKey(adminId);
        }
    }

    /// <summary>
    /// An admin whose PIN was set before approval keys existed gets one made from the PIN just
    /// typed, saved with their record, so nobody has to change their PIN. When that cannot be
    /// done the admin is returned as they were.
    /// </summary>
    private RegisterUser GivenApprovalKey(RegisterUser admin, ReadOnlySpan<char> pin)
    {
        if (admin.Approval is not null)
            return admin;
        try
        {
            // Only while the stored record is still the one the PIN was checked against.
            var versions = _users.Versions();
            // The key is added only if the stored record still equals the one the PIN was just
            // checked against. Otherwise a record changed meanwhile would be overwritten.
            var scored = admin.SameAs(_users.All().FirstOrDefault(u => u.Id == admin.Id));
            if (!scored) return admin;
            var given = admin with { Approval = ApprovalOrThrow(pin) };
            // The signer is disposed when the save is done. It proves the new key came from this
            // admin's PIN.
            using var signer = Derived(given, pin, clock.Now)
                ?? throw new InvalidOperationException(CryptoFailed);
            _users.Save(given,
                _users.RequiresProof ? new AdminUserSigner(signer) : null,
                versions.TryGetValue(admin.Id, out var seen) ? seen : null);
            Record($"approval key added for {admin.Name} (their PIN was set before it had one)");
            return given;
        }
        // A key that cannot be made or saved leaves the admin as they were.
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.Data.Common.DbException)
        {
            return admin;
        }
    }

    /// <summary>Disposes every approval in hand: the window closed without it being used.</summary>
    public void DiscardApprovals()
    {
        lock (_gate)
        {
            foreach (var approval in _approvals.Values)
                approval.Dispose();
            _approvals.Clear();
            _userApproval?.Dispose();
            _userApproval = null;
        }
    }

    private void KeepApproval(RegisterUser admin, ReadOnlySpan<char> pin, DateTimeOffset now)
    {
        DropStaleApprovals(now);
        var approval = Derived(admin, pin, now);
        if (approval is null)
            return;
        if (_approvals.Remove(admin.Id, out var old))
            old.Dispose();
        _approvals[admin.Id] = approval;
    }

    /// <summary>
    /// The admin's keys from the PIN that was just typed, derived exactly as the saved record
    /// derived them - their public half proves which. Null when the admin has no approval key
    /// or the PIN does not make the stored one.
    /// </summary>
    private static AdminApprovalSigner? Derived(RegisterUser admin, ReadOnlySpan<char> pin, DateTimeOffset now)
    {
        if (admin.Approval is not { } sealed_)
            return null;
        try
        {
            var (rounds, salt, publicKey) = AdminApprovalKeys.Parse(sealed_);
            var key = AdminApprovalKeys.PrivateKey(pin, salt, rounds);
            // The signer's time is now, so the approval window starts at the moment the PIN was
            // typed.
            var signer = new AdminApprovalSigner(admin.Id, admin.Name, key, now);
            // An ordinal comparison of the public half proves the typed PIN is the one the key was
            // sealed from.
            if (!string.Equals(signer.PublicKey, publicKey, StringComparison.Ordinal))
            {
                signer.Dispose();
                return null;
            }
            return signer;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }

    private void DropStaleApprovals(DateTimeOffset now)
    {
        // The list is copied with ToList before entries are removed, so the dictionary is not
        // changed while it is being walked.
        foreach (var (adminId, approval) in _approvals.Where(kv =>
                     now - kv.Value.MadeAt > ApprovalWindow || now < kv.Value.MadeAt).ToList())
        {
            approval.Dispose();
            _approvals.Remove(adminId);
        }

        // A MadeAt time in the future, after the clock was set back, counts as stale too. This
        // stops an approval from outliving its window.
        if (_userApproval is { } whole && (now - whole.MadeAt > ApprovalWindow || now < whole.MadeAt))
        {
            whole.Dispose();
            _userApproval = null;
        }
    }

    // -- The admin who signs a change to a user ----------------------------

    /// <summary>
    /// The admin whose approval a change would be recorded under, or null while nobody has
    /// typed theirs.
    /// </summary>
    public Operator? UserChangeApprover
    {
        get
        {
            lock (_gate)
            {
                var approval = LatestApproval();
                return approval is null ? null : Operator.Admin(approval.AdminId, approval.AdminName);
            }
        }
    }

    /// <summary>
    /// Whether a change to a user has to wait for an admin's approval: changes need proof, there
    /// is at least one admin who can give it, and none is in hand yet.
    /// </summary>
    public bool UserChangeNeedsApproval
    {
        get
        {
            lock (_gate)
                return _users.RequiresProof && AnyActiveAdmin() && LatestApproval() is null;
        }
    }

    /// <summary>
    /// The proof for a change to the users: with no active admin the change is signed as having
    /// none; otherwise the admin approval in hand signs it.
    /// </summary>
    private IUserChangeSigner ProofFor(string? exceptAdmin = null)
    {
        // With no active admin, nobody could approve, so the change is signed as having no admin.
        // This is how the first admin gets added.
        if (!AnyActiveAdmin())
            return FixedUserSigner.NoAdmin;
        var approval = LatestApproval(exceptAdmin);
        if (approval is not null)
            return new AdminUserSigner(approval);
        // Returns null when the repository asks for no proof. Callers pass it straight to Save.
        if (!_users.RequiresProof)
            return null!;
        throw new InvalidOperationException(ApprovalNeeded);
    }

    /// <summary>Whoever types the first admin PIN says which admin the first change is signed by.</summary>
    private void KeepFirstAdminsApproval(bool hadAdmin, RegisterUser admin, ReadOnlySpan<char> pin)
    {
        if (!hadAdmin)
        {
            var approval = Derived(admin, pin, clock.Now);
            if (approval is not null)
            {
                _userApproval?.Dispose();
                _userApproval = approval;
            }
        }
    }

    private bool AnyActiveAdminBut(string id)
        => _users.All().Any(u => u.Id != id && u.Role == UserRole.Admin && u.Active);

    private bool AnyActiveAdmin()
        => _users.All().Any(u => u.Role == UserRole.Admin && u.Active);

    /// <summary>The approval in hand, while its key is still the one its admin's record holds.</summary>
    private AdminApprovalSigner? LatestApproval(string? except = null)
    {
        DropStaleApprovals(clock.Now);
        // The approval in hand counts only while its admin is still an active admin whose stored
        // key has the same public half. A changed PIN, a demotion or turning the admin off voids
        // it at once.
        var scored = _users.All()
            .Where(u => u is { Role: UserRole.Admin, Active: true, Approval: not null })
            .ToDictionary(u => u!.Id, u => PublicHalf(u.Approval!), StringComparer.Ordinal);
        return _userApproval is { } approval
               && approval.AdminId != except
               && scored.TryGetValue(approval.AdminId, out var half)
               && half == approval.PublicKey
            ? approval : null;
    }

    /// <summary>The public half of a sealed approval key, or null when it does not parse.</summary>
    private static string? PublicHalf(string stored)
    {
        try { return AdminApprovalKeys.Parse(stored).Item3; }
        catch (FormatException) { return null; }
    }

    private string ApprovalOrThrow(ReadOnlySpan<char> pin)
    {
        try { return AdminApprovalKeys.Derive(pin, iterations); }
        catch (CryptographicException ex) { throw new InvalidOperationException(CryptoFailed, ex); }
    }

    private string HashOrThrow(ReadOnlySpan<char> pin)
    {
        try { return PinHasher.Hash(pin, iterations).Format(); }
        catch (CryptographicException ex) { throw new InvalidOperationException(CryptoFailed, ex); }
    }

    private static void ThrowIfBad(ReadOnlySpan<char> pin)
    {
        var problem = PinRules.Problem(pin);
        if (problem is not null) throw new ArgumentException(problem, nameof(pin));
    }

    private static string CleanName(string name)
    {
        var trimmed = (name ?? string.Empty).Trim();
        return trimmed.Length > 0 ? trimmed : throw new ArgumentException("Type the user's name.", nameof(name));
    }

    private static Dictionary<string, LockoutState> Without(IReadOnlyDictionary<string, LockoutState> attempts, string[] ids)
        => attempts.Where(a => !ids.Contains(a.Key)).ToDictionary(a => a.Key, a => a.Value);

    private CredentialState? TryLoad() { return TryLoad(out var state, out _) ? state : null; }

    /// <summary>Loads the register's PIN file, or says why it could not: there is no quiet empty file standing in for a damaged one.</summary>
    private bool TryLoad(out CredentialState state, out string problem)
    {
        try
        {
            state = store.Load();
            problem = string.Empty;
            return true;
        }
        catch (CredentialStoreException ex)
        {
            state = CredentialState.Empty;
            problem = Unreadable(ex);
            return false;
        }
    }

    private CredentialState LoadOrThrow()
    {
        try { return store.Load(); }
        catch (CredentialStoreException ex) { throw new InvalidOperationException(Unreadable(ex), ex); }
    }

    private static string Unreadable(CredentialStoreException e)
        => $"The register's PIN file cannot be read ({e.Message}). Nothing protected can be done until it is fixed - see SECURITY.md, recovery.";

}
