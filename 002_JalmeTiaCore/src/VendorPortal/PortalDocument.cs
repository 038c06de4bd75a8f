using System.Security.Cryptography;

namespace JalmeTia.Core.VendorPortal;

/// <summary>
/// One document body headed to the portal. The hash is of the PDF bytes,
/// which travel base64-encoded.
/// </summary>
/// <param name="Title">The heading the vendor sees in the portal.</param>
public sealed record PortalDocument(string Kind, string Period, string Title, string Sha256, string Pdf)
{
	/// <summary>The identity the portal matches a delivery on.</summary>
	public string Id => $"{Kind}:{Period}";

	/// <summary>
	/// Builds a document from raw PDF bytes; a null array throws rather than hashing nothing.
	/// </summary>
	public static PortalDocument Of(string kind, string period, string title, byte[] pdf)
	{
		ArgumentNullException.ThrowIfNull(pdf);
		// Hex is lowercase, so 32 hash bytes always give 64 characters.
		return new PortalDocument(kind, period, title, Convert.ToHexStringLower(SHA256.HashData(pdf)), Convert.ToBase64String(pdf));
	}
}
