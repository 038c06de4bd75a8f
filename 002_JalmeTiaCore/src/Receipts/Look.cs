namespace JalmeTia.Core.Receipts;

using System.Globalization;
using System.Text.Json.Serialization;

/// <summary>A font to print a receipt in - drawn from a family the computer has, or left to the printer.</summary>
public sealed record ReceiptFont(string? Family, ReceiptTextSize Size)
{
	/// <summary>How many characters a line of text of this <paramref name="size"/> holds. A smaller one holds more; a
	/// bigger one, on a printer that draws the text rather than using its fonts, fewer.</summary>
	public static int Characters(int normal, ReceiptTextSize size, bool drawn)
		=> size switch
		{
			ReceiptTextSize.Smaller => normal * 4 / 3,
			ReceiptTextSize.Larger when drawn => normal * 3 / 4,
			_ => normal
		};
}

/// <summary>A picture as an array of gray pixels, 0 for black to 255 for white - the way the dithering step below works
/// on one.</summary>
public sealed record GrayImage(int Width, int Height, byte[] Pixels);

/// <summary>A black-and-white logo for the top of a receipt, one bit per dot, each row padded to whole bytes.</summary>
public sealed record ReceiptLogo(int Width, int Height, byte[] Bits)
{
	/// <summary>The widest a logo may be, in dots.</summary>
	public const int MaxWidth = 504;

	/// <summary>The most dots a picture given to it may have in all (its width times its height).</summary>
	public const long MaxPicturePixels = 40_000_000;

	/// <summary>The tallest a logo may be, in dots.</summary>
	public const int MaxHeight = 288;

	/// <summary>The biggest file a logo may be, in bytes.</summary>
	public const int MaxFileBytes = 256 * 1024;

	/// <summary>How many bytes a row of the logo's <see cref="Bits"/> takes.</summary>
	[JsonIgnore]
	public int Stride => (Width + 7) / 8;

	/// <summary>Why this is not a logo that may be printed on a receipt or left in a file, or null when it is one.</summary>
	[JsonIgnore]
	public string? Problem
		=> Width is < 1 or > MaxWidth || Height is < 1 or > MaxHeight
			? string.Create(CultureInfo.InvariantCulture, $"the logo is {Width} x {Height} dots; it must be 1 to {MaxWidth} across and 1 to {MaxHeight} down")
			: Bits is not null && Bits.Length == Stride * Height ? null : "the logo's dots are not the size it says";

	/// <summary>Whether the dot at <paramref name="x"/>, <paramref name="y"/> is black.</summary>
	public bool IsBlack(int x, int y)
		=> (Bits[(y * Stride) + (x / 8)] & (0x80 >> (x % 8))) != 0;

	/// <summary>The logo scaled down to at most <paramref name="maxWidth"/> dots across, or this one when it already fits.</summary>
	public ReceiptLogo FittedTo(int maxWidth)
	{
		// A maxWidth below 1 would make the box zero dots across, so the logo is kept as it is
		// rather than scaled to nothing.
		if (Width <= maxWidth || maxWidth < 1)
		{
			return this;
		}

		// Area-averaged onto a box of at most `maxWidth` dots across, then dithered black and white: the midtones vanish, and the
		// dither recovers as much of them as black and white can say on the paper.
		int height = Math.Max(1, Height * maxWidth / Width);
		var gray = new byte[maxWidth * height];
		for (int y = 0; y < height; y++)
		{
			// Each destination row covers a nonempty run of source rows.
			int sourceTop = y * Height / height;
			// Shrinking a short logo can map two destination rows onto one source row; the floor
			// of one row keeps the area from ever being zero, so the division below cannot fail.
			int sourceBottom = Math.Max(sourceTop + 1, (y + 1) * Height / height);
			for (int x = 0; x < maxWidth; x++)
			{
				int left = x * Width / maxWidth;
				// Same guard across: with at most maxWidth columns out of more than maxWidth
				// source dots every box holds at least one source dot.
				int right = Math.Max(left + 1, (x + 1) * Width / maxWidth);
				int black = 0;
				int area = 0;
				for (int sy = sourceTop; sy < sourceBottom; sy++)
				{
					for (int sx = left; sx < right; sx++)
					{
						area++;
						black += IsBlack(sx, sy) ? 1 : 0;
					}
				}

				// Share of black dots in the box turned to a gray level: 3 black of 4 gives 255 -
				// 765/4 = 64, dark enough to tend to black when dithered.
				gray[(y * maxWidth) + x] = (byte)(255 - (255 * black / area));
			}
		}

		return Dither(new GrayImage(maxWidth, height, gray));
	}

	/// <summary>Dithers a gray picture down to a logo's dots, moving the error each dot makes on to the dots still to
	/// come - <a href="https://en.wikipedia.org/wiki/Floyd-Steinberg_dithering">Floyd-Steinberg</a> error diffusion.</summary>
	public static ReceiptLogo Dither(GrayImage image)
	{
		ArgumentNullException.ThrowIfNull(image);
		// Pixels may be longer than width times height; only the first width times height are
		// read.
		if (image.Width < 1 || image.Height < 1 || image.Pixels.Length < image.Width * image.Height)
		{
			throw new ArgumentException("The picture has no pixels, or fewer than its size says.", nameof(image));
		}

		int width = image.Width;
		int height = image.Height;
		// Diffused error is added to pixels not yet visited and can leave 0..255, so the work
		// copies need a wider type than bytes; a value of 300 still counts as white.
		var work = new int[width * height];
		for (int n = 0; n < work.Length; n++)
		{
			work[n] = image.Pixels[n];
		}

		int stride = (width + 7) / 8;
		var bits = new byte[stride * height];
		for (int y = 0; y < height; y++)
		{
			for (int x = 0; x < width; x++)
			{
				int at = (y * width) + x;
				int light = work[at];
				bool black = light < 128;
				if (black)
				{
					bits[(y * stride) + (x / 8)] |= (byte)(0x80 >> (x % 8));
				}

				// A dot turned black carries its lightness forward as positive error, a dot turned
				// white carries a negative one; only pure black or pure white passes nothing on.
				int error = light - (black ? 0 : 255);
				if (error == 0)
				{
					continue;
				}

				if (x + 1 < width)
				{
					// Weights 7, 3, 5 and 1 sixteenths go right, below-left, below and
					// below-right, so error only moves to pixels still to come and row-by-row
					// order must stay.
					work[at + 1] += error * 7 / 16;
				}

				if (y + 1 < height)
				{
					// Edge dots drop the shares that would fall off the picture, so some error is
					// lost at the borders rather than wrapping onto the far side.
					if (x > 0)
					{
						work[at + width - 1] += error * 3 / 16;
					}

					work[at + width] += error * 5 / 16;
					if (x + 1 < width)
					{
						work[at + width + 1] += error / 16;
					}
				}
			}
		}

		return new ReceiptLogo(width, height, bits);
	}
}

/// <summary>How a store's receipts look: a logo, text above the receipt, and the font and text size to print in.</summary>
public sealed record ReceiptLook
{
	/// <summary>The most characters a line of the text may be.</summary>
	public const int MaxLineLength = 42;

	/// <summary>The most lines the text may have.</summary>
	public const int MaxLines = 6;

	/// <summary>Why the text cannot be printed on the receipt, or null when it can.</summary>
	public static string? TextProblem(string text, string where)
	{
		// Lines are counted after trimming and dropping blanks, so blank lines never count toward
		// the six-line limit.
		var lines = LinesOf(text);
		if (lines.Count > MaxLines)
		{
			return string.Create(CultureInfo.InvariantCulture, $"The text {where} is {lines.Count} lines; the receipt takes at most {MaxLines}.");
		}

		// Line count is checked before length, so a text too long both ways reports only its line
		// count.
		if (lines.FirstOrDefault(l => l.Length > MaxLineLength) is { } long_)
		{
			return string.Create(
				CultureInfo.InvariantCulture, $"A line of the text {where} is {long_.Length} characters; at most {MaxLineLength} fit across the receipt (\"{(long_.Length > 20 ? long_[..20] + "..." : long_)}\").");
		}

		return null;
	}

	/// <summary>A look with no logo, no text and the printer's own font.</summary>
	public static ReceiptLook Default { get; } = new();

	/// <summary>The logo the receipts carry, or nothing.</summary>
	public ReceiptLogo? Logo { get; init; }

	/// <summary>The text printed above the receipt, one line per line, or nothing.</summary>
	public string TextAbove { get; init; } = string.Empty;

	/// <summary>The family of computer font a receipt is printed in, or nothing for the printer's own.</summary>
	public string? FontFamily { get; init; }

	/// <summary>How big a receipt's words are.</summary>
	[JsonConverter(typeof(TextSizeReader))]
	public ReceiptTextSize TextSize { get; init; }

	/// <summary>The font this asks for, or nothing when it asks for none - so the printer's own.</summary>
	[JsonIgnore]
	public ReceiptFont? Font
		=> string.IsNullOrWhiteSpace(FontFamily) && TextSize == ReceiptTextSize.Normal
			? null
			: new ReceiptFont(string.IsNullOrWhiteSpace(FontFamily) ? null : FontFamily.Trim(), TextSize);

	/// <summary>The text as typed - one line per line - but with each line trimmed and empty lines left out.</summary>
	public static IReadOnlyList<string> LinesOf(string text)
		=> [.. (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)];

	/// <summary>Whatever the text said, one stripped line per line, nothing blank - how it is stored.</summary>
	public static string Clean(string text)
		=> string.Join('\n', LinesOf(text));
}

/// <summary>Reads the receipt's text size as either its value's name or its number; anything else reads as normal.</summary>
public sealed class TextSizeReader : JsonConverter<ReceiptTextSize>
{
	/// <inheritdoc/>
	public override ReceiptTextSize Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
		=> reader.TokenType switch
		{
			System.Text.Json.JsonTokenType.String => Enum.TryParse<ReceiptTextSize>(reader.GetString(), true, out var named) && Enum.IsDefined(named)
				? named
				: ReceiptTextSize.Normal,
			System.Text.Json.JsonTokenType.Number => reader.TryGetInt32(out var number) && Enum.IsDefined((ReceiptTextSize)number)
				? (ReceiptTextSize)number
				: ReceiptTextSize.Normal,
			_ => Skipped(ref reader)
		};

	/// <inheritdoc/>
	public override void Write(System.Text.Json.Utf8JsonWriter writer, ReceiptTextSize value, System.Text.Json.JsonSerializerOptions options)
	{
		ArgumentNullException.ThrowIfNull(writer);
		// Written as the value's name, which Read accepts back case-insensitively.
		writer.WriteStringValue(value.ToString());
	}

	/// <summary>
	/// A token of any other kind, such as an object or array, is skipped whole so the reader is
	/// left after the value and the rest of the document still reads.
	/// </summary>
	private static ReceiptTextSize Skipped(ref System.Text.Json.Utf8JsonReader reader)
	{
		reader.Skip();
		return ReceiptTextSize.Normal;
	}
}
