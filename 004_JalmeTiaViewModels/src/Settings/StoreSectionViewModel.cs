using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Store;
using JalmeTia.Core.Tax;
using JalmeTia.Data;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// The store: its name, the lines that print below the items, its address, and its receipt
/// look. The logo and the text above the items both print at the top of the receipt, so this
/// page carries a preview: the receipt as this register will print it.
/// </summary>
public sealed partial class StoreSectionViewModel : SettingsSectionViewModel, ISectionKeys
{
    // The keys along the bottom rail.
    public IReadOnlyList<RailAction> Keys { get; }

    public IRelayCommand ChooseLogoCommand { get; }

    public IRelayCommand RemoveLogoCommand { get; }

    [ObservableProperty]
    public partial string StoreName { get; set; }

    [ObservableProperty]
    public partial string Address { get; set; }

    [ObservableProperty]
    public partial string ReceiptFooter { get; set; }

    [ObservableProperty]
    public partial string TextAbove { get; set; }

    [ObservableProperty]
    public partial ReceiptLogo? Logo { get; set; }

    [ObservableProperty]
    public partial string LogoText { get; set; }

    [ObservableProperty]
    public partial string SelectedFont { get; set; }

    [ObservableProperty]
    public partial ReceiptTextSize TextSize { get; set; }

    [ObservableProperty]
    public partial Receipt? PreviewReceipt { get; set; }

    [ObservableProperty]
    public partial string PreviewNote { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ReceiptPreview { get; set; } = string.Empty;

    /// <summary>The choice that leaves the receipt in its usual font.</summary>
    public const string UsualFont = "The usual font, as the receipt has always been";

    /// <summary>The fonts to choose from: the usual one, a saved one this register lacks, and those it has.</summary>
    public IReadOnlyList<Choice<string>> FontChoices { get; }

    /// <summary>The receipt's text sizes to choose between.</summary>
    public IReadOnlyList<Choice<ReceiptTextSize>> SizeChoices { get; }

    /// <summary>What the logo line says while there is no logo.</summary>
    public const string NoLogoText = "No logo: the receipt starts with the store's name, as it always has. Ctrl+O chooses a picture.";

    private readonly ISettingsStore _store;
    private readonly StoreSettings _loaded;
    private readonly IReadOnlyDictionary<string, Guid> _versions;
    private readonly IReceiptLookSource _look;
    private readonly Func<ReceiptTextSize, int> _width;
    private readonly Func<bool> _printsLogo;

    /// <summary>Property changes that rebuild the preview.</summary>
    private static readonly HashSet<string?> PreviewInputs = new()
    {
        nameof(StoreName), nameof(Address), nameof(ReceiptFooter), nameof(TextAbove), nameof(Logo), nameof(SelectedFont), nameof(TextSize),
    };

    /// <param name="look">The registered receipt look (fonts, pictures); none in the designer and in tests.</param>
    /// <param name="width">The characters across a receipt line at a text size.</param>
    /// <param name="printsLogo">Whether this register's receipts print their logo.</param>
    public StoreSectionViewModel(
        ISettingsStore store,
        IReceiptLookSource? look = null,
        Func<ReceiptTextSize, int>? width = null,
        Func<bool>? printsLogo = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
        _look = look ?? new NoReceiptLookSource();
        // By default a line is 42 characters at normal size.
        _width = width ?? (size => ReceiptFont.Characters(ReceiptBuilder.DefaultWidth, size, true));
        // By default the logo is assumed to print.
        _printsLogo = printsLogo ?? (() => true);

        _loaded = store.Store;
        _versions = store.StoreVersions();
        StoreName = _loaded.StoreName;
        Address = _loaded.Address;
        ReceiptFooter = _loaded.ReceiptFooter;
        var receiptLook = _loaded.ReceiptLook;
        TextAbove = receiptLook.TextAbove;
        Logo = receiptLook.Logo;
        // A saved logo is described as soon as the page opens, in the same wording used after a
        // logo is chosen.
        LogoText = Logo is { } saved ? Describe(saved) : NoLogoText;
        TextSize = receiptLook.TextSize;

        // The font's list: everything this register has, with a saved family this register
        // lacks kept on the list.
        var family = receiptLook.FontFamily?.Trim() ?? string.Empty;
        var fonts = _look.Fonts();
        // A saved family this register lacks stays on the list. Opening and saving the page then
        // keeps it rather than quietly dropping it to the usual font.
        FontChoices =
        [
            new Choice<string>(string.Empty, UsualFont),
            .. family.Length == 0 || fonts.Contains(family, StringComparer.OrdinalIgnoreCase)
                ? []
                : new[] { new Choice<string>(family, family + " (not on this register: it prints in the usual font here)") },
            .. fonts.Select(f => new Choice<string>(f, f)),
        ];
        // Matching ignores case and takes the choice's own value. A family saved in other casing
        // therefore picks the register's spelling. An empty family matches the usual font's empty
        // value.
        SelectedFont = FontChoices.FirstOrDefault(c => string.Equals(c.Value, family, StringComparison.OrdinalIgnoreCase))?.Value ?? string.Empty;

        SizeChoices =
        [
            new Choice<ReceiptTextSize>(ReceiptTextSize.Normal, string.Create(CultureInfo.InvariantCulture, $"Normal - {_width(ReceiptTextSize.Normal)} characters across, as the receipt has always been")),
            new Choice<ReceiptTextSize>(ReceiptTextSize.Smaller, string.Create(CultureInfo.InvariantCulture, $"Smaller - {_width(ReceiptTextSize.Smaller)} across (an ESC/POS printer's own smaller font)")),
            new Choice<ReceiptTextSize>(ReceiptTextSize.Larger, string.Create(CultureInfo.InvariantCulture, $"Larger - {_width(ReceiptTextSize.Larger)} across (printers through the Windows driver; an ESC/POS printer keeps its normal size)")),
        ];

        ChooseLogoCommand = new RelayCommand(ChooseLogo, () => CanEdit);
        RemoveLogoCommand = new RelayCommand(RemoveLogo, () => CanEdit && Logo is not null);
        Keys =
        [
            new RailAction("Ctrl+O", "Choose a logo", ChooseLogoCommand) { Help = "Opens a picture file (PNG, JPEG or BMP, at most 256 KB) to print centred at the top of every sale's receipt. It is made black and white dots for the receipt printer; the preview shows it as it will print." },
            new RailAction("Alt+R", "Remove the logo", RemoveLogoCommand) { Help = "Takes the logo off the receipt: it prints without one, as it always has. Saved with Alt+S." },
        ];
        // This is subscribed only after every field above is set. The loading assignments
        // therefore neither rebuild the preview nor refresh the commands one by one; the single
        // Refresh below builds it once.
        PropertyChanged += OnChanged;
        Refresh();
    }

    public override string Title => "Store";

    public override string SearchTerms => "store name address footer receipt shop logo font text header wording";

    protected override string LeaseSection => "receipt";

    /// <summary>The store is shown as a card.</summary>
    public override bool OnCards => true;

    /// <summary>The address as it will be saved: each line trimmed, with blank lines dropped.</summary>
    public static string CleanAddress(string? text) =>
        string.Join('\n', (text ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0));

    /// <summary>
    /// The receipt's lines below the items, as they will be saved and printed.
    /// </summary>
    public static string CleanFooter(string? text)
    {
        var lines = ReceiptLook.LinesOf(text);
        return lines.Count > 1
            ? string.Join('\n', lines)
            : (text ?? string.Empty).Trim();
    }

    /// <inheritdoc />
    public override string? Validate() =>
        ReceiptLook.TextProblem(TextAbove, "above the items")
        ?? (CleanFooter(ReceiptFooter) == _loaded.ReceiptFooter
            ? null
            : ReceiptLook.TextProblem(ReceiptFooter, "below the items"));

    /// <inheritdoc />
    public override IEnumerable<string?> TypedText() =>
        [StoreName, ReceiptFooter, Address, TextAbove, SelectedFont];

    // The banner is Save's only - nothing here saves on its own.
    public override string? Moved() => MovedByApply();

    /// <summary>Saves the name, the footer, the address and the receipt look.</summary>
    public override void Apply()
    {
        // Nothing is saved unless this page holds the receipt lease. Otherwise the edits are left
        // unsaved.
        if (LeaseEditable)
        {
            SaveStore(_store, _loaded, Edited(), _versions);
        }
    }

    /// <summary>Locked with the rest of the page: the picture actions follow it.</summary>
    protected override void OnLockedChanged() => Commands();

    /// <summary>
    /// The with expression keeps every saved field this page does not edit. Text is cleaned the
    /// same way Apply saves it, so the preview shows what will be stored.
    /// </summary>
    private StoreSettings Edited() => _loaded with
    {
        StoreName = StoreName.Trim(),
        ReceiptFooter = CleanFooter(ReceiptFooter),
        Address = CleanAddress(Address),
        ReceiptLook = _loaded.ReceiptLook with
        {
            Logo = Logo,
            TextAbove = ReceiptLook.Clean(TextAbove),
            FontFamily = string.IsNullOrWhiteSpace(SelectedFont) ? null : SelectedFont.Trim(),
            TextSize = TextSize,
        },
    };

    private void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null name, which means every property changed, does not trigger a rebuild here.
        if (e.PropertyName is not null && PreviewInputs.Contains(e.PropertyName))
        {
            Refresh();
        }

        // Only these two changes alter what the picture commands can do.
        if (e.PropertyName is "CanEdit" or "Logo")
        {
            Commands();
        }
    }

    private void Commands()
    {
        ChooseLogoCommand.NotifyCanExecuteChanged();
        RemoveLogoCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Reads a picture and makes it the logo. A file this register cannot read leaves the
    /// current logo in place and says why.
    /// </summary>
    private void ChooseLogo()
    {
        // CanEdit is checked again here because the method can run without going through the
        // command's guard. A cancelled pick returns with nothing changed.
        if (!CanEdit || _look.Pick() is not { } file)
        {
            return;
        }

        // The limit in KB.
        const int MaxBytes = 256;
        // This is checked before reading, so an oversized file is turned away without loading it
        // into memory. The limit is worked out in long, so the product cannot overflow.
        if (file.Length > MaxBytes * 1024L)
        {
            // Rounds up, so a file only a byte over the limit is reported as 257 KB rather than
            // 256 KB, which would read as allowed. For example, 262,145 bytes becomes (262145 +
            // 1023) / 1024 = 257.
            LogoText = string.Create(CultureInfo.InvariantCulture, $"{file.Name} is {(file.Length + 1023) / 1024} KB; a logo can be at most {MaxBytes} KB. Save a smaller copy of it (PNG, JPEG or BMP) and choose that.");
            return;
        }

        // A file can claim any size before it is read, so the limit is checked again on what
        // was read.
        byte[] bytes;
        try
        {
            bytes = file.Read();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            LogoText = $"{file.Name} could not be read: {e.Message}";
            return;
        }

        // This second check works on the bytes actually read, because the size reported before
        // reading cannot be relied on.
        if (bytes.Length > MaxBytes * 1024L)
        {
            LogoText = string.Create(CultureInfo.InvariantCulture, $"{file.Name} is over {MaxBytes} KB; a logo can be at most {MaxBytes} KB.");
            return;
        }

        // Largest box the receipt leaves free: 504 dots by 288.
        if (_look.Decode(bytes, 504, 288) is not { Width: >= 1, Height: >= 1 } picture)
        {
            LogoText = $"{file.Name} is not a picture this register can read. Choose a PNG, JPEG or BMP file of at most 40 megapixels.";
            return;
        }

        // A decoded picture can still fail to become a logo. In that case the current logo is
        // kept, as for the other failures above.
        var logo = ReceiptLogo.Dither(picture);
        if (logo.Problem is { } reason)
        {
            LogoText = $"{file.Name} could not be made into a logo: {reason}. Save a smaller copy of it and choose that.";
            return;
        }

        // Setting Logo raises PropertyChanged. OnChanged then rebuilds the preview and updates
        // whether Remove can run.
        Logo = logo;
        LogoText = Describe(Logo);
    }

    private void RemoveLogo()
    {
        if (CanEdit)
        {
            Logo = null;
            LogoText = NoLogoText;
        }
    }

    /// <summary>
    /// At 203 dots an inch, a logo 406 dots wide is 406 x 25.4 / 203 = 50.8, shown as 51 mm.
    /// </summary>
    private static string Describe(ReceiptLogo logo) =>
        // 203 dots an inch, quoted in millimetres.
        string.Create(CultureInfo.InvariantCulture, $"A logo {logo.Width} x {logo.Height} dots - about {logo.Width * 25.4 / 203d:0} x {logo.Height * 25.4 / 203d:0} mm on paper - centred at the top. Alt+R removes it.");

    /// <summary>The receipt as this register will print it: the current edits on a sample finished sale.</summary>
    private void Refresh()
    {
        var printed = Edited();
        // The line width follows the text size chosen now, so changing the size reflows the
        // preview.
        var receipt = ReceiptBuilder.Build(SampleSale(_store.Station.StationName), printed, _width(TextSize));

        // When this register's receipts do not print the logo, the preview leaves it out too.
        var rawUnprinted = receipt.Logo is not null && !_printsLogo();
        // The built receipt is left as it is. A copy without the logo is shown only when this
        // register would not print it.
        PreviewReceipt = rawUnprinted
            ? receipt with { Logo = null }
            : receipt;
        PreviewNote = rawUnprinted
            ? "This register's receipt printer is sent raw ESC/POS with Print the logo off (Settings > Devices), so its receipts have no logo."
            : string.Empty;
        // The plain-text preview is taken from the built receipt as it stands, before the logo is
        // removed for the preview above.
        ReceiptPreview = receipt.ToPlainText();
    }

    /// <summary>A two-line finished sale, for the preview.</summary>
    private static CompletedSale SampleSale(string station)
    {
        // The sample sale uses a fixed time, so the preview stays the same from one opening to the
        // next.
        var at = new DateTimeOffset(2026, 11, 1, 10, 30, 0, TimeSpan.Zero);
        var invoice = new Invoice(TaxSetup.Flat(6, false), true);
        invoice.AddLine(InvoiceLine.Create("SAMP1", null, "Sample item", 1, 24.00m, 0m, true, null, 0m), at);
        invoice.AddLine(InvoiceLine.Create("SAMP2", null, "Another sample item", 2, 5.50m, 0m, true, null, 0m), at);
        var total = invoice.Totals.Total;
        // The sample is paid with 50, which is more than the sample total, so the preview shows
        // change given.
        return CompletedSale.From(invoice, new Settlement(total, 50m, 0m, null, []), new InvoiceNumber(1, 1001), at, station, null);
    }
}
