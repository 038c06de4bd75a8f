using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using JalmeTia.Core.Issues;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;

namespace JalmeTia.Data.Issues;

/// <summary>
/// Carries a report to <c>POST /api/v1/issues</c> on the site, signed with this register's own key.
///
/// The upload is the report serialized once as JSON and sent as the bytes it became, so it declares its own
/// length. The body is already bounded before it leaves this method (<see cref="MaxText"/>,
/// <see cref="MaxLogLines"/>/<see cref="MaxLogLine"/>, and the picture ceilings <see cref="Fit"/> applies).
///
/// The download is the ordinary JSON list.
///
/// A report counts as sent only when the site names the item it stored it as; any other answer, or none,
/// leaves the report in place to be sent again.
/// </summary>
public sealed class SiteIssueChannel : IIssueChannel
{
	/// <summary>
	/// Every call, the upload and the list alike, goes to this one path; only the verb differs.
	/// </summary>
	public const string Path = "/api/v1/issues";

	/// <summary>
	/// Characters, not bytes: Cut counts UTF-16 units, so a report of mostly multi-byte text still
	/// serializes to more than this many bytes.
	/// </summary>
	internal const int MaxText = 20000;

	/// <summary>
	/// Only the last 200 lines are kept, since TakeLast drops the oldest; each kept line is then
	/// cut to MaxLogLine characters.
	/// </summary>
	internal const int MaxLogLines = 200;
	internal const int MaxLogLine = 1000;

	private readonly SiteClient _client;
	private readonly IRegisterSigner _signer;
	private readonly Func<IssueScrubber> _scrubber;

	public SiteIssueChannel(SiteClient client, IRegisterSigner signer, Func<IssueScrubber>? scrubber = null)
	{
		_client = client ?? throw new ArgumentNullException(nameof(client));
		_signer = signer ?? throw new ArgumentNullException(nameof(signer));
		// A fresh scrubber per report, so nothing one scrub holds carries into the next.
		_scrubber = scrubber ?? (() => new IssueScrubber());
	}

	public string Name => _client.Options.IsDefault ? "GALBERIX's site" : $"GALBERIX's site ({_client.Options.Host})";

	/// The report as this channel sends it: scrubbed, then bounded. Exposed so the screen shows what leaves, not
	/// what was typed.
	public IssueReport Outgoing(IssueReport report) => Fit(_scrubber().Scrub(report));

	public async Task<IssueDelivery> SendAsync(IssueReport report, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(report);

		// Serialized once and kept as bytes, so the upload declares its length. The body was already bounded
		// before it got here (MaxText, MaxLogLines/MaxLogLine, the picture caps).
		var json = JsonSerializer.SerializeToUtf8Bytes(Outgoing(report), IssueJson.Options);

		var response = await _client.PostJsonAsync(
			Path, json, _signer, idempotent: true, cancellationToken, TimeoutFor(json.Length)).ConfigureAwait(false);

		// Not reaching the site is not a refusal: the report stays and is tried again later.
		if (!response.Reached)
			return IssueDelivery.NotYet(response.Message);

		if (response.Status == HttpStatusCode.Accepted)
		{
			var stored = response.Read<Stored>();

			// An Accepted reply with no id, or an empty one, falls through and counts as not sent.
			if (stored is { Id: { Length: > 0 } id })
				return IssueDelivery.Stored(id, stored.Duplicate ? "already stored" : Said(stored.Pictures));
		}

		return IssueDelivery.NotYet(Refused(response));
	}

	public async Task<IssueListResult> ListAsync(CancellationToken cancellationToken = default)
	{
		var response = await _client.GetAsync(Path, _signer, cancellationToken).ConfigureAwait(false);

		if (!response.Reached)
			return IssueListResult.Unreachable(response.Message);

		if (response.Status != HttpStatusCode.OK)
			return IssueListResult.Unreachable(Refused(response));

		try
		{
			var reply = JsonSerializer.Deserialize<ListReply>(response.Body, IssueJson.Options);

			// Items without an id are dropped rather than failing the whole list; a null or
			// missing list is treated as unreadable.
			return reply?.Items is { } items
				? IssueListResult.Of(items.Where(i => !string.IsNullOrWhiteSpace(i.Id)).ToList())
				: IssueListResult.Unreachable("GALBERIX's site answered, but not with a list this register can read.");
		}
		catch (JsonException)
		{
			return IssueListResult.Unreachable("GALBERIX's site answered, but not with a list this register can read.");
		}
	}

	/// <summary>The deadline for an upload too large for the client's default. Null leaves the default alone.</summary>
	public TimeSpan? TimeoutFor(int bytes)
	{
		// Up to 512 KiB the client's own timeout applies. Above it, 30 s plus 1 s per 100,000
		// bytes, never below the client's timeout and never above 240 s: 5,000,000 bytes gives 80
		// s.
		if (bytes <= 512 * 1024)
			return null;

		return TimeSpan.FromSeconds(Math.Min(240, Math.Max(_client.Options.Timeout.TotalSeconds, 30 + bytes / 100_000.0)));
	}

	private static string Said(PicturesStored? pictures)
	{
		// Null pictures, or an empty refusal list, reads as a plain "sent".
		if (pictures is not { Refused: { Count: > 0 } refused })
			return "sent";

		return $"sent - {refused.Count} of {pictures.Kept + refused.Count} pictures could not be read by GALBERIX's site ({refused[0].Why})";
	}

	// ---- Bounding: a failure to report may not fail for being too big ----

	public static IssueReport Fit(IssueReport report)
	{
		ArgumentNullException.ThrowIfNull(report);

		var diagnostics = report.Diagnostics;

		// Character caps on the text, the diagnostics and the log; a picture over 5 MB or without a type is
		// dropped, and at most three go.
		var fitted = report with
		{
			Text = Cut(report.Text, MaxText),
			Pictures = report.Pictures is { Count: > 0 } pictures
				? pictures.Where(p => p.Data.Length <= 5 * 1024 * 1024 && p.Type is not null).Take(3).ToList()
				: null,
			// The original report's diagnostics are read from the local taken before.
			Diagnostics = diagnostics with
		{
			StationName = Cut(diagnostics.StationName, 80),
			WindowsUser = Cut(diagnostics.WindowsUser, 120),
			AppVersion = Cut(diagnostics.AppVersion, 60),
			Build = Cut(diagnostics.Build, 60),
			Screen = Cut(diagnostics.Screen, 80),
			OpenInvoice = diagnostics.OpenInvoice is null ? null : Cut(diagnostics.OpenInvoice, 80),
			ReceiptPrinter = Fit(diagnostics.ReceiptPrinter),
			LastReceiptPrint = diagnostics.LastReceiptPrint is null ? null : Cut(diagnostics.LastReceiptPrint, 500),
			CashDrawer = Fit(diagnostics.CashDrawer),
			CardTerminal = Fit(diagnostics.CardTerminal),
			LogTail = diagnostics.LogTail.TakeLast(MaxLogLines).Select(l => Cut(l, MaxLogLine)).ToList()
		}
		};

		return fitted;
	}

	private static DeviceSnapshot Fit(DeviceSnapshot device) =>
		new(Cut(device.Name, MaxLogLines), Cut(device.State, 40), Cut(device.Message, 500), device.Detail is null ? null : Cut(device.Detail, 500));

	/// <summary>
	/// Null becomes an empty string, so every capped field comes out non-null.
	/// </summary>
	private static string Cut(string? text, int max) => text is null ? string.Empty : text.Length <= max ? text : text[..max];

	private static string Refused(SiteResponse r) => r.Refusal switch
	{
		SiteRefusal.UnknownKey => SiteRefusals.Explain(SiteRefusal.UnknownKey) + " Kept here; it goes once the register is activated.",
		SiteRefusal.RevokedKey => SiteRefusals.Explain(SiteRefusal.RevokedKey) + " Kept here.",
		SiteRefusal.ClockSkew => SiteRefusals.Explain(SiteRefusal.ClockSkew) + " Kept here; set the date and time.",

		// A success that came back without the id of the stored item is not a store: the report stays here, and
		// it is sent again.
		_ when r.Status is >= HttpStatusCode.OK and < HttpStatusCode.MultipleChoices
			=> "GALBERIX's site answered, but not with the item it stored the report as. Kept here; it is sent again.",

		_ => r.Message
	};

	private sealed record Stored(string Id, bool Duplicate, PicturesStored? Pictures);
	private sealed record PicturesStored(int Kept, IReadOnlyList<PictureRefusal> Refused);
	private sealed record PictureRefusal(int Picture, string Why);
	private sealed record ListReply(IReadOnlyList<IssueItem>? Items);
}
