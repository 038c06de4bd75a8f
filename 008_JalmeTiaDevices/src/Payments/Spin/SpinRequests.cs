using System.Globalization;
using System.Text.Json;
using JalmeTia.Core;

namespace JalmeTia.Devices.Payments.Spin;

/// <summary>
/// Each request this program makes to a SPIn connection, drafted as SPIn's guide
/// drafts it.
/// </summary>
public static class SpinRequests
{
    /// <summary>The payment type a charge and a status query name.</summary>
    public const string PaymentType = "Card";

    /// <summary>An amount is written to two decimal places.</summary>
    public static string Amount(decimal amount) => Money.Round(amount).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// What a charge sends SPIn.
    /// </summary>
    /// <remarks>
    /// 'GetReceipt' begs none: the receipt content is SPIn's rather than this
    /// program's, and asking for it would put bytes on the wire that nothing
    /// here may keep or read.
    /// </remarks>
    public static byte[] Transaction(decimal amount, string referenceId, SpinAccount account, int timeoutSeconds) =>
        Write(w =>
        {
            // The null check runs inside the lambda, so it throws after the writer has started the
            // object, and Write's using blocks still dispose of both.
            ArgumentNullException.ThrowIfNull(account);
            w.WritePropertyName("Amount");
            // Written raw so the amount goes out as a JSON number with exactly two decimals, such
            // as 5 as 5.00, not as a quoted string.
            w.WriteRawValue(Amount(amount), false);
            w.WriteString("PaymentType", PaymentType);
            // The reference a later query and void name this charge by.
            w.WriteString("ReferenceId", referenceId);
            // The receipt SPIn returns is a print, and this program does not print one.
            w.WriteString("PrintReceipt", "No");
            // GetReceipt goes as the string "No" here but as a boolean in Settle; each is written
            // as shown.
            w.WriteString("GetReceipt", "No");
            w.WriteBoolean("CaptureSignature", false);
            w.WriteBoolean("GetExtendedData", false);
            // The account is written after the fields of the charge, so the key is always among
            // the last members of the object.
            account.WriteTo(w);
            // SPIn waits this many seconds for the customer.
            w.WriteNumber("SPInProxyTimeout", timeoutSeconds);
        });

    /// <summary>What a void sends SPIn: the sum it is returning, and the charge it returns.</summary>
    /// <remarks>
    /// The void names the way the charge was paid, as the caller passes it.
    /// </remarks>
    public static byte[] Void(decimal amount, string paymentType, string referenceId, SpinAccount account) =>
        Write(w =>
        {
            ArgumentNullException.ThrowIfNull(account);
            w.WritePropertyName("Amount");
            w.WriteRawValue(Amount(amount), false);
            // Unlike a charge, which always names "Card", a void names whatever type the caller
            // passes.
            w.WriteString("PaymentType", paymentType);
            // The very reference the charge carried: SPIn finds the charge by it.
            w.WriteString("ReferenceId", referenceId);
            account.WriteTo(w);
        });

    /// <summary>What a status query sends SPIn.</summary>
    public static byte[] Status(string referenceId, SpinAccount account, int timeoutSeconds) =>
        Write(w =>
        {
            // A status query carries no amount; it finds the charge by its reference alone.
            ArgumentNullException.ThrowIfNull(account);
            w.WriteString("PaymentType", PaymentType);
            // The very reference the charge carried: SPIn recalls one charge by no
            // other name.
            w.WriteString("ReferenceId", referenceId);
            account.WriteTo(w);
            // SPIn waits this long for the processor to answer.
            w.WriteNumber("SPInProxyTimeout", timeoutSeconds);
        });

    /// <summary>What a summary query sends SPIn.</summary>
    public static byte[] Summary(SpinAccount account, int timeoutSeconds) =>
        Write(w =>
        {
            ArgumentNullException.ThrowIfNull(account);
            account.WriteTo(w);
            // SPIn waits this long for the processor to answer.
            w.WriteNumber("SPInProxyTimeout", timeoutSeconds);
        });

    /// <summary>
    /// What a settlement sends SPIn: the run that day's charges are closed through.
    /// </summary>
    /// <remarks>
    /// The batch is a level above a charge: it carries no amount and no payment type, and
    /// is named by its own reference.
    /// </remarks>
    public static byte[] Settle(string referenceId, SpinAccount account, int timeoutSeconds) =>
        Write(w =>
        {
            ArgumentNullException.ThrowIfNull(account);
            // A settlement's reference is its own and is not a charge's reference.
            w.WriteString("ReferenceId", referenceId);
            w.WriteBoolean("GetReceipt", false);
            // What the processor totals and closes the run by.
            w.WriteString("SettlementType", "Close");
            account.WriteTo(w);
            w.WriteNumber("SPInProxyTimeout", timeoutSeconds);
        });

    /// <summary>What an abort sends SPIn: the charge at the terminal, named by its reference.</summary>
    public static byte[] Abort(string referenceId, SpinAccount account) =>
        Write(w =>
        {
            // An abort sends no timeout and no payment type.
            ArgumentNullException.ThrowIfNull(account);
            w.WriteString("ReferenceId", referenceId);
            account.WriteTo(w);
        });

    private static byte[] Write(Action<Utf8JsonWriter> fields)
    {
        using var stream = new MemoryStream();
        // The writer is disposed, and so flushed, before the stream is read; reading inside the
        // block could return an incomplete object.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            fields(writer);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }
}
