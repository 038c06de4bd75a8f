using System.Security.Cryptography;

namespace JalmeTia.Devices.Payments.Spin;

/// <summary>
/// The reference SPIn carries a transaction by, and how each attempt of one is kept apart.
/// </summary>
/// <remarks>
/// A reference is 50 characters or fewer. In this program every character of a reference
/// is a letter or a digit, the space and the rest barred, because the reference is an
/// identifier and not anything a customer types in.
/// </remarks>
public static class SpinReference
{
    /// <summary>The most a reference may be: 50 by the processor's guide.</summary>
    public const int MaxLength = 50;

    /// <summary>The length of the part a reference is given that is new at every attempt.</summary>
    public const int NonceLength = 12;

    /// <summary>Letters and digits only: the rule of this program for every reference.</summary>
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    /// <summary>
    /// The reference an attempt of <paramref name="reference"/> is carried by: the letters
    /// and digits of the sale's own reference, cut to leave room, then the nonce.
    /// </summary>
    /// <remarks>
    /// Every attempt of a sale is its own transaction to the processor, so each carries a
    /// reference of its own. The nonce is drawn at each attempt, randomly and not from the
    /// clock, so two attempts of the same sale do not share a reference.
    /// </remarks>
    public static string For(string reference, string nonce)
    {
        // A null reference throws rather than yielding a reference made of the nonce alone.
        ArgumentNullException.ThrowIfNull(reference, nameof(reference));
        ArgumentNullException.ThrowIfNull(nonce, nameof(nonce));
        // The nonce is checked here, not trusted to come from NewNonce, so any caller's nonce
        // keeps the result within MaxLength and made of letters and digits.
        if (nonce.Length != NonceLength || !nonce.All(char.IsAsciiLetterOrDigit))
        {
            throw new ArgumentException(
                $"The attempt's own part is {NonceLength} letters or digits.", nameof(nonce));
        }
        // Spaces, dashes and anything outside ASCII letters and digits are dropped, so "INV-0042"
        // becomes "INV0042".
        var own = new string([.. reference.Where(char.IsAsciiLetterOrDigit)]);
        // The own part is cut to 38 characters so that the 12 of the nonce end the result at 50 at
        // most; an own part of nothing leaves the nonce alone.
        return (own.Length > MaxLength - NonceLength
            ? own[..(MaxLength - NonceLength)]
            : own) + nonce;
    }

    /// <summary>
    /// A nonce drawn at random: an attempt is a transaction this program starts, and a
    /// number it plans could be drawn again by another.
    /// </summary>
    public static string NewNonce() => RandomNumberGenerator.GetString(Alphabet, NonceLength);
}
