using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Data;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels.Settings;

/// <summary>The "Other Setup" page's Register group.</summary>
public sealed partial class StationSectionViewModel : SettingsSectionViewModel, ISectionKeys
{
    private readonly ISettingsStore _store;

    /// <summary>The register list, whose row records a rename of this register.</summary>
    private readonly IRegisterListRepository? _registers;

    /// <summary>Renames this register through the settings service. Set by the shell.</summary>
    private readonly Func<string, Operator, string>? _renameThisRegister;

    /// <summary>The operator that unlocked settings, who signs a rename.</summary>
    private Operator? _admin;

    /// <summary>Size, free space, the database, its backups, and the program version; each names the fix when it is wrong.</summary>
    public IReadOnlyList<StatusLine> StatusLines { get; } = Array.Empty<StatusLine>();

    public StationSectionViewModel(
        ISettingsStore store, RegisterHealth? health = null, IReadOnlyList<StatusLine>? sync = null,
        Func<Task<bool>>? restore = null, IRegisterListRepository? registers = null,
        Func<string, Operator, string>? renameThisRegister = null, Operator? by = null,
        IReadOnlyList<SiteRetirement>? goneOnSite = null, DeveloperOptionsChoice? developer = null)
    {
        _renameThisRegister = renameThisRegister;
        _admin = by;

        // Without a restore callback the page offers no rail keys at all.
        Keys = restore is null ? [] : new[]
        {
            new RailAction("Alt+R", "Restore from a backup", new AsyncRelayCommand(async () =>
            {
                // True from either form: one register's database back, or every file across the site. Either way
                // the settings screen closes, so it does not stay open on what was just replaced.
                if (await restore()) RequestCloseSettings();
            }))
            {
                Help = "Replace this computer with a backup of it, or roll the whole shop back to a backup. "
                     + "Needs the admin PIN.",
            },
        };

        // Checked here, before the store is first read, so a null store fails with its own
        // argument name.
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
        if (health is not null)
        {
            // Checked when the page opens rather than once at launch: a computer's clock drifts, and this page is
            // what an operator reads when something looks wrong.
            health.CheckClock();
            StatusLines = health.Lines();
        }

        // Health first, then what a sync notices: the two things that explain a sync failure belong together.
        if (sync is not null && sync.Count > 0)
            StatusLines = [.. StatusLines, .. sync];

        // Read from the store before the gone list is filtered, since that filter drops any gone
        // entry carrying this register's number.
        RegisterNumber = store.Station.RegisterNumber;
        StationName = store.Station.StationName;
        _registers = registers;

        // The gone registers lead the panel: a register that has gone is what explains a backup "in the future"
        // or a database missing backups, so it is the first thing the operator should read of what is here.
        var gone = (goneOnSite ?? []).Where(r => !r.IsThisRegister && r.Station != RegisterNumber).ToList();
        // Arrange splits the status lines into rows to show and actions to take; the actions
        // follow the gone registers in Attention.
        var (rows, actions) = StationStatus.Arrange(StatusLines);
        StatusRows = rows;
        List<string> attention = new(gone.Select(StationStatus.GoneOnSiteLine));
        attention.AddRange(actions);
        Attention = attention;

        // Gone registers are passed by number so the line can mark them among the current list.
        RegistersText = registers is null
            ? string.Empty
            : StationStatus.RegistersLine(registers.Current(), [.. gone.Select(r => r.Station)]);

        Developer = developer ?? new DeveloperOptionsChoice();
        // Loaded from the store so the toggle starts at the saved setting; Apply writes it back.
        Developer.Load(store.Station.DeveloperOptions);
    }

    /// <summary>Debug mode.</summary>
    public DeveloperOptionsChoice Developer { get; }

    public bool DeveloperOptions { get => Developer.On; set => Developer.On = value; }

    /// <summary>Whether there is any health or sync line to show.</summary>
    public bool HasStatus => StatusLines.Count > 0;

    /// <summary>Every register, its status, and what named it.</summary>
    public IReadOnlyList<StatusRow> StatusRows { get; }

    /// <summary>What the operator should do, above everything else. Empty when nothing needs it.</summary>
    public IReadOnlyList<string> Attention { get; }

    public bool HasAttention => Attention.Count > 0;

    /// <summary>A line naming the registers of the shop; empty when no register list is wired.</summary>
    public string RegistersText { get; }

    public IReadOnlyList<RailAction> Keys { get; }

    public override string Title => "Register";
    public override bool OnCards => true;
    public override string SearchTerms => "register name number status licence program version restore clock main standby";

    public override bool ContentEditable => true;

    /// <summary>The number stamps this register's sales; it is not edited here.</summary>
    public int RegisterNumber { get; }

    /// <summary>What appears on receipts and outbound feeds. Changing it is a rename and leaves the number alone.</summary>
    [ObservableProperty] private string _stationName;

    public override string? Validate()
    {
        // Whitespace alone is rejected before trimming, so Apply never stores an empty name.
        if (string.IsNullOrWhiteSpace(StationName)) return "Give this register a name.";
        // Renaming to the name this register already has is no change, so it is not checked against the list.
        if (string.Equals(StationName.Trim(), _store.Station.StationName.Trim(), StringComparison.OrdinalIgnoreCase))
            return null;

        // Before anything is written, so two registers cannot end up signing for the same name.
        return _registers?.Current().NameTaken(StationName, RegisterNumber);
    }

    // The name that appears on outbound feeds and receipts is identity data, not free text.
    public override IEnumerable<string> TypedText() => [StationName];

    public override void UnlockedBy(AuthorizationResult auth)
    {
        base.UnlockedBy(auth);
        // Kept after the base call so a later Apply signs the rename with whoever unlocked
        // settings, replacing any operator given at construction.
        _admin = auth.Operator;
    }

    /// <summary>Changing what this register presents itself as is admin's call: debug changes what its books contain.</summary>
    protected override void OnLockedChanged() => Developer.Editable = !Locked;

    public override void Apply()
    {
        // Trimmed once so the comparison, the rename and the stored name all use the same text.
        var name = StationName.Trim();
        // Compared exactly after trimming, so a change of case alone still counts as a rename
        // here, though Validate treats it as the same name.
        if (!string.Equals(_store.Station.StationName, name, StringComparison.Ordinal))
        {
            // Through the settings service when wired: the list and the ledger move together.
            var here = _registers?.Current().Find(RegisterNumber);
            // The list is renamed only when this register has a live row whose name differs, so a
            // retired register or a row already carrying the new name is left as it is.
            if (here is not null && !here.IsRetired && !string.Equals(here.Name, name, StringComparison.Ordinal))
            {
                // A rename signed by the admin goes through the settings service; without a
                // service or an unlocking admin, only the register list's row is renamed, with no
                // operator recorded.
                if (_renameThisRegister is not null && _admin is not null) _renameThisRegister(name, _admin);
                else _registers!.Rename(RegisterNumber, name, null);  // no admin or no service wired: the list alone
            }
        }

        // Written last and always, so debug mode is saved even when the name is unchanged; the
        // stored name is the trimmed one.
        _store.Station = _store.Station with { StationName = name, DeveloperOptions = DeveloperOptions };
    }
}
