using System.Globalization;
using JalmeTia.Core;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.Data.Backup;
using JalmeTia.Data.Site;
using JalmeTia.ViewModels.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JalmeTia.ViewModels.Settings;

/// <summary>Lets a new computer into the shop as a register by the code its screen shows, with the admin PIN. A licensed register that can ask GT's site adds it there; otherwise the code is looked for on the network while the pairing window is open, which closes after a short time or a few wrong codes.</summary>
public sealed partial class LetRegisterInViewModel : DialogViewModel
{
	private readonly RegisterDesk _desk;

	private readonly Func<DateTimeOffset> _now;
	private readonly SiteAdding? _site;

	public LetRegisterInViewModel(RegisterDesk desk, Func<DateTimeOffset> now, bool licensed = false,
		SiteAdding? site = null, Func<int, DateTimeOffset?>? inTouch = null)
	{
		// Both are used from the constructor on, and now is read for every warning and accept
		// check.
		ArgumentNullException.ThrowIfNull(desk);
		ArgumentNullException.ThrowIfNull(now);
		_desk = desk;
		_now = now;
		// An absent lookup treats every register as never in touch, so no warning is ever shown.
		_inTouch = inTouch ?? (static _ => null);
		Licensed = licensed;
		// A site is kept only for a licensed register. An unlicensed one always searches the
		// network even when a site is passed in.
		_site = licensed ? site : null;
		OnSite = _site is not null;
		// The pairing window opens with the dialog even on GT's site, so switching to the network
		// later does not restart it.
		Window = desk.OpenWindow();
		Message = OnSite ? OnSiteOpening : WindowOpen();
		// On GT's site the choice is offered from the start and defaults to "A new register".
		if (OnSite) { Replacement = Replacements[0]; }
	}

	/// <summary>
	/// Shared by the opening message and both fallbacks to the network, so the closing time shown
	/// is always the same window's.
	/// </summary>
	private string WindowOpen() =>
		$"Open until {ShopCoverage.Time(Window.Closes)}: 3 wrong codes close it.";

	/// <summary>Adding the new computer on GT's site, from the code on its screen.</summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(Lead), nameof(ShowsChoices), nameof(ChoosesReplacement), nameof(FoundText), nameof(CanEditCode))]
	public partial bool OnSite { get; private set; }

	/// <summary>GT's site has been asked and has not answered yet; the buttons wait for it.</summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(CanEditCode))]
	public partial bool Asking { get; private set; }

	/// <summary>Set once it is added on GT's site.</summary>
	public SiteAddedRegister? AddedOnSite { get; private set; }

	/// <summary>The operator who gave the admin PIN for that, by name; <see langword="null"/> until then.</summary>
	public string? AddedBy { get; private set; }

	public override string Title => "Add a register";

	public bool Licensed { get; }

	public string Lead => OnSite ? OnSiteLead
		: _site is not null ? NetworkLead
		: Licensed ? LicensedLead : UnlicensedLead;

	public PairingWindow Window { get; }

	[ObservableProperty]
	public partial string Code { get; set; } = string.Empty;

	/// <summary>The code that found the new computer.</summary>
	public string TypedCode { get; private set; } = string.Empty;

	[ObservableProperty]
	public partial string Message { get; private set; }

	[ObservableProperty]
	public partial bool MessageIsProblem { get; private set; }

	/// <summary>The new computer the code showed, waiting to be added.</summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasFound), nameof(CanEditCode), nameof(FoundText), nameof(ChoosesReplacement), nameof(LicenceText), nameof(LicenceIsProblem), nameof(ShowsChoices))]
	public partial AdmissionRequest? Found { get; private set; }

	/// <summary>What the Found computer's licence made of it - the entitlement it claims, or how it is refused.</summary>
	public string LicenceText => Found is not null ? _desk.CandidateLicenceText(Found) : string.Empty;

	/// <summary>Whether that licence was refused rather than understood.</summary>
	public bool LicenceIsProblem => Found is not null && _desk.CandidateRefused(Found);

	public bool HasFound => Found is not null;

	/// <summary>
	/// The code is locked once a computer is found and while GT's site is being asked, so the code
	/// that found it cannot change under the add.
	/// </summary>
	public bool CanEditCode => Found is null && !Asking;

	/// <summary>Whether the choice is offered at all - after a code matches, or always, on GT's site.</summary>
	public bool ShowsChoices => HasFound || OnSite;

	/// <summary>What the choice is for - which register the new one replaces, or, on GT's site, whether it is a new register or one to replace.</summary>
	public string FoundText => OnSite ? "Is it a new register, or does it replace one? (Up and Down)"
		: Found is { Replaces: int register }
			? "Found the new register showing " + Found.PairingCode + ". It was restored from a backup of " + _desk.List.Label(register) + ", "
				+ "so it replaces that register: " + _desk.List.Label(register) + " is taken out of use, and its name carries over."
			: Found is not null ? "Found the new register showing " + Found.PairingCode + ". Does it replace a register?" : string.Empty;

	/// <summary>On GT's site, or when the found computer was not restored from a backup, the shop chooses which register, if any, it replaces; a restored backup already names it.</summary>
	public bool ChoosesReplacement => OnSite || Found is { Replaces: null };

	/// <summary>What the choice offers: a new register, or the registers that may be replaced.</summary>
	public IReadOnlyList<Choice<int?>> Replacements =>
	[
		new(null, "A new register - it replaces none"),
		.. _desk.Replaceable().Select(r => new Choice<int?>(r.Station,
			"It replaces: " + r.Label + (InTouch(r.Station) is not null ? InTouchSuffix : string.Empty))),
	];

	/// <summary>How recently a register must have been in touch to count as maybe selling.</summary>
	public static readonly TimeSpan InTouchWithin = TimeSpan.FromHours(24);

	/// <summary>When each register was last in touch, if known.</summary>
	private readonly Func<int, DateTimeOffset?> _inTouch;

	/// <summary>When the register was last in touch, if that was within <see cref="InTouchWithin"/>.</summary>
	private DateTimeOffset? InTouch(int station) =>
		_inTouch(station) is { } at && _now() - at <= InTouchWithin ? at : null;

	/// <summary>The register the new computer replaces, or none for a new register.</summary>
	[ObservableProperty]
	public partial Choice<int?>? Replacement { get; set; }

	/// <summary>
	/// The station last warned about; null means the next eligible choice will warn.
	/// </summary>
	private int? _warnedOf;

	/// <summary>Warns once per choice when the register chosen to be replaced was in touch recently; true when it warned.</summary>
	private bool AsksAgain()
	{
		// Only a register that was in touch within InTouchWithin draws a warning, and only once
		// for the same choice. A second Enter with the same choice passes, which is what "Enter
		// again adds it" relies on.
		if (Replaces is not { } station || station == _warnedOf
			|| InTouch(station) is not { } at) { return false; }
		_warnedOf = station;
		Message = ReplaceWarning(station, at);
		MessageIsProblem = true;
		return true;
	}

	/// <summary>The warning shown before the shop replaces a register that was in touch recently; at is when it was last heard from.</summary>
	public string ReplaceWarning(int station, DateTimeOffset at)
	{
		var name = _desk.List.Label(station);
		// Same business day shows only the time; an earlier day adds the date, such as "3 Mar, "
		// before the time. The date is formatted with the invariant culture, so it reads the same
		// on every machine.
		var when = BusinessDate.Of(at) == BusinessDate.Of(_now())
			? ShopCoverage.Time(at) : at.ToString("d MMM", CultureInfo.InvariantCulture) + ", " + ShopCoverage.Time(at);
		return $"{name} was in touch with this register at {when} - it may be selling right now. Adding this computer as its replacement "
			+ $"takes {name} out of use at once: it stops selling, and the shop's other registers stop using it. "
			+ (ChoosesReplacement ? "If this new computer is one more register, choose \"A new register\" instead. " : "If it should go on selling, Esc: nothing is added. ")
			+ "Sure it replaces " + name + "? Enter again adds it.";
	}

	/// <summary>The register chosen to replace, or none for a new one; a restored backup names its own.</summary>
	public int? Replaces => OnSite ? Replacement?.Value
		: Found?.Replaces ?? Replacement?.Value;

	protected override IReadOnlyList<RailAction> BuildActions() =>
	[
		new("Enter", "Add it on GT's site (admin PIN)", new AsyncRelayCommand(AddOnSiteAsync, () => OnSite && !Asking),
			RailTone.Positive, ShowOnRail: OnSite) { Help = "Adds the new computer on GT's site by the code on its screen, after the admin PIN: a new register takes one the shop pays for, or it replaces the register chosen, which is taken out of use - asked about again first when it was in touch today. The new computer then joins by itself. Recorded." },

		new("Alt+N", "Look on the network instead", new RelayCommand(LookOnNetwork, () => OnSite && !Asking),
			ShowOnRail: OnSite) { Help = "Looks on the network for a computer GT's site has already added, or one restored from a backup, by the code its Join screen shows - instead of adding one on GT's site." },

		new("Enter", "Look for this code", new RelayCommand(Find, () => !OnSite && Found is null),
			RailTone.Primary, ShowOnRail: !OnSite) { Help = "Looks on the network for the new register showing the pairing code typed. A code no new register shows is a wrong try; three close the window." },

		new("Enter", "Add it (admin PIN)", new RelayCommand(Accept, () => !OnSite && Found is not null),
			RailTone.Positive, ShowOnRail: !OnSite) { Help = "Adds the new register after the admin PIN: it gets the next register number, and the register it replaces, if any, is taken out of use - asked about again first when it was in touch today. Recorded." },

		new("Up", "Previous choice", new RelayCommand(() => Move(-1), () => ChoosesReplacement && !Asking), ShowOnRail: false) { Help = "Chooses the line above: a new register, or which register it replaces." },
		new("Down", "Next choice", new RelayCommand(() => Move(1), () => ChoosesReplacement && !Asking), ShowOnRail: false) { Help = "Chooses the line below: a new register, or which register it replaces." },

		new("Esc", "Close", new RelayCommand(Cancel, () => !Asking), ShowOnRail: true) { Help = "Closes without adding anything; the window closes with it." },
	];

	public static readonly string AddedOnSiteSaid = "Added on GT's site. It joins by itself, usually within a minute - "
		+ $"up to about {MainRegister.TakeoverAfter.TotalMinutes.ToString("0", CultureInfo.InvariantCulture)} minutes if the shop's main "
		+ "register was only just started. Nothing more to do here.";

	public void Find()
	{
		var attempt = _desk.Find(Window, Code);
		// A successful match shows the window's closing time. "None found" is reworded to point to
		// GT's site when a site or licence exists. Every other outcome shows the desk's own
		// message and counts as a problem.
		Message = attempt.Outcome == PairingOutcome.Found ? "Open until " + ShopCoverage.Time(Window.Closes) + "." : attempt.Outcome == PairingOutcome.NoneAnswered && _site is not null ? SiteNoneAnswered : attempt.Outcome == PairingOutcome.NoneAnswered && Licensed ? LicensedNoneAnswered : attempt.Message;
		MessageIsProblem = attempt.Outcome != PairingOutcome.Found;
		if (attempt.Candidate is { } found)
		{
			TypedCode = Code;
			Found = found;
			// Each match starts again from "A new register". Replacements is computed on every
			// read, so the view is told to read it again.
			Replacement = Replacements[0];
			OnPropertyChanged(nameof(Replacements));
		}
		RefreshActions();
	}

	public async Task AddOnSiteAsync()
	{
		if (_site is null || !OnSite || Asking) { return; }
		var code = Code.Trim();
		if (code.Length == 0) { Message = "Type the code the new computer shows first."; MessageIsProblem = true; return; }
		// The warning comes before the admin PIN is asked for. A warned-about choice is shown
		// first and nothing is authorised until Enter is pressed again.
		if (AsksAgain()) { return; }
		// A chosen station that is not among the replaceable registers any more comes out as null.
		// It is then added as a new register rather than a replacement.
		var replaces = Replaces is { } over ? _desk.Replaceable().FirstOrDefault(r => r.Station == over) : null;
		var subject = replaces is null ? "the new computer showing " + code
			: "the new computer showing " + code + ", replacing " + replaces.Label;
		var gave = await _site.Authorize("Add " + subject + " on GT's site");
		if (!gave.Granted) { Message = "Nothing was added: the admin PIN was not given."; MessageIsProblem = true; return; }
		// Asking is set only after the PIN is given. While the PIN prompt is open the buttons are
		// not held back by it, and from here until the finally they are.
		Asking = true;
		Message = AskingSite;
		MessageIsProblem = false;
		RefreshActions();
		try
		{
			// The key sent for the register being replaced is its current one, or else the last in
			// its Keys. For a new register nothing is sent, and the site takes it as one more paid
			// register.
			var added = await _site.Site.AddRegisterAsync(code, (replaces?.Current ?? replaces?.Keys[^1])?.PublicKey, gave.Operator.Name);
			AddedOnSite = added;
			AddedBy = gave.Operator.Name;
			var replaced = replaces is null ? string.Empty : ", replacing " + replaces.Label + " (taken out of use on GT's site)";
			_site.Record($"{gave.Operator.Name} added the new computer showing {code} on GT's site, as {added.Name}{replaced}. It joins by itself.");
			Close(true);
		}
		catch (AddRegisterRefusedException refused)
		{
			var reason = refused.Kind == AddRegisterRefusal.UnknownCode ? UnknownCodeSaid : refused.Message;
			Message = reason; MessageIsProblem = true;
			_site.Record($"{gave.Operator.Name} asked GT's site to add {subject}; it was not added: {reason}");
		}
		catch (BackupDestinationException refusal)
		{
			_site.Record($"{gave.Operator.Name} asked GT's site to add {subject}; the site could not be reached: {refusal.Message}");
			// When the site cannot be reached, the dialog falls back to the network search. The
			// pairing window has been counting since the dialog opened, so its closing time may
			// already be near.
			ToNetwork();
			Message = "GT's site could not be reached, so nothing was added there. A computer it has already added can be found on the network: type the code its Join screen shows, then Enter. " + WindowOpen();
			MessageIsProblem = true;
		}
		finally
		{
			// This runs after Close(true) as well as after a refusal, so Asking never stays set.
			Asking = false;
			RefreshActions();
		}
	}

	public const string OnSiteLead = "Type the code the new computer shows (like 7Q4K-2M9X) and choose whether it replaces a register, then Enter: GT's site adds it after the admin PIN, and it joins by itself. Alt-N looks on the network instead, for a computer already added.";
	public const string OnSiteOpening = "A code is good for 30 minutes from when the new computer showed it.";
	public const string AskingSite = "Asking GT's site...";
	public const string UnknownCodeSaid = "GT's site does not know that code. Check it against the new computer's screen; a code is good for 30 minutes.";
	public const string SiteNotAsked = "GT's site could not be reached, so nothing was added there.";
	public const string UnlicensedLead = "Type the code the new register shows on its Join screen (12 letters and digits, like K7Q2-9MXA-4RTB), then Enter.";
	public const string LicensedLead = "A brand-new computer is added on GT's site (Registers > Add a register, with the code on its screen) and then joins by itself. Here, type the 12-character code a computer the site has already added shows on its Join screen (like K7Q2-9MXA-4RTB), then Enter.";
	public const string NetworkLead = "Type the 12-character code a computer GT's site has already added shows on its Join screen "
		+ "(like K7Q2-9MXA-4RTB), then Enter to look for it on the network. A brand-new computer is added by its 8-character code instead: Esc, then Alt-L.";
	public const string LicensedNoneAnswered = "No register answered. A new computer is added on GT's site first (Registers > Add a register, with its code); once added, it joins by itself.";
	public const string SiteNoneAnswered = "No register answered. A brand-new computer is added on GT's site first: "
		+ "Esc, then Alt-L and the 8-character code on its screen (or Registers > Add a register on the website). Once added, it joins by itself.";
	public const string InTouchSuffix = " - in touch today, it stops selling at once";

	public sealed record SiteAdding(ISiteRegisterAdding Site, Func<string, Task<AuthorizationResult>> Authorize, Action<string> Record);

	protected override bool OnAccepting()
	{
		// A closed window, whether from time or wrong codes, stops the accept before the match or
		// the warning is looked at.
		if (Window.ClosedWhy(_now()) is { } closed) { Message = closed; MessageIsProblem = true; return false; }
		// The shop is asked about - and chooses again - when the register chosen was in touch recently.
		return Found is not null && !AsksAgain();
	}

	public void LookOnNetwork()
	{
		if (!OnSite || Asking) { return; }
		ToNetwork();
		Message = WindowOpen();
		MessageIsProblem = false;
		RefreshActions();
	}

	private void ToNetwork()
	{
		// The code is cleared because a site code and a network Join code differ, 8 characters
		// against 12. The replacement is cleared because the network asks for it only after a
		// match.
		OnSite = false;
		Code = string.Empty;
		Replacement = null;
		RebuildActions();
	}

	private void Move(int by)
	{
		IReadOnlyList<Choice<int?>> offered = Replacements;
		// A choice not in the list gives -1, so Down lands on index 0 and Up clamps to 0. With
		// three lines, index 2 plus 1 stays at 2.
		var over = Replacement is null ? 0 : offered.ToList().FindIndex(c => c.Value == Replacement.Value);
		Replacement = offered[Math.Clamp(over + by, 0, offered.Count - 1)];
	}

	/// <summary>
	/// Any new choice clears the remembered warning, so a register chosen again after moving away
	/// is warned about afresh.
	/// </summary>
	partial void OnReplacementChanged(Choice<int?>? value) => _warnedOf = null;
}
