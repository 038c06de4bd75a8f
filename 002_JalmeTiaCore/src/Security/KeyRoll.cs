using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace JalmeTia.Core.Security;

/// <summary>
/// The change made when one register's key is thought taken, so that the
/// company data the register could still open is turned round at the shops'
/// next start.
///
/// A roll names the key it makes, the key it retires, the register that made
/// it, why, and the admin who asked for it.
/// </summary>
public sealed record KeyRoll(
    int KeyNumber,
    string NewKeyId,
    string RetiredKeyId,
    string Nonce,
    int RolledBy,
    DateTimeOffset At,
    string Why,
    int? StolenRegister,
    string? AdminId,
    string? AdminName)
{
    /// <summary>
    /// Web defaults give camelCase names; the same options must be used everywhere signed content
    /// is produced, or a signature made elsewhere will not match.
    /// </summary>
    private static readonly JsonSerializerOptions Canonical = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A new, random nonce: the value of the data key the shop may still open
    /// cannot be written anywhere, so a roll carries one instead.
    /// </summary>
    public static string NewNonce()
        => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// The roll in its canonical serialisation, so that the same roll is
    /// always the same text.
    /// </summary>
    public string SignedContent() => JsonSerializer.Serialize(this, Canonical);

    /// <summary>
    /// Null means the roll is acceptable; otherwise the text says what is wrong.
    /// </summary>
    public string? Problem()
    {
        // Checks run in this order and only the first failure is reported.
        if (KeyNumber < 2)
            return "A rolled key's number is 2 or more (1 is the activation key).";
        if (!IsKeyId(NewKeyId) || !IsKeyId(RetiredKeyId))
            return "A key id is 16 lower-case hex characters.";
        if (NewKeyId == RetiredKeyId)
            return "A roll retires one key and makes another.";
        // Matches NewNonce: 16 random bytes as lower-case hex is 32 characters, and upper-case hex
        // is refused.
        if (string.IsNullOrWhiteSpace(Nonce) || Nonce.Length != 32
            || !Nonce.All(char.IsAsciiHexDigitLower))
            return "A roll's nonce is 32 hex characters.";
        if (RolledBy <= 0)
            return "A roll names the register that made the key.";
        // A roll names the admin the register accepted it from.
        if (string.IsNullOrWhiteSpace(AdminId))
            return "A roll names the admin who asked for it.";
        return null;
    }

    /// <summary>
    /// The same 16 lower-case hex shape as a KeyHome mark.
    /// </summary>
    public static bool IsKeyId(string? id)
        => id is not null && id.Length == 16 && id.All(char.IsAsciiHexDigitLower);

    public string Describe()
        => $"company data key number {KeyNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)} (id {NewKeyId}) made on Register {RolledBy.ToString(System.Globalization.CultureInfo.InvariantCulture)}, retiring {RetiredKeyId}: {Why}";
}
