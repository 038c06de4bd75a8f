/*
 * Builds XML request strings for a payment terminal reached over USB. There is one public builder
 * per transaction kind, and each one funnels its name/value pairs through Write into a single
 * request element. Bytes then turns a built string into UTF-8 bytes ending in CRLF.
 */
using System.Security;
using System.Text;

namespace JalmeTia.Devices.Payments.Spin;

public static class SpinUsbRequests
{
    public const string CustomerChooses = "userChoice";

    /// <summary>
    /// Fields are written in the order listed. Tip and cashback are fixed at zero, and receipt
    /// printing and signature capture are off. A null authKey is sent as an empty AuthKey element.
    /// </summary>
    public static string Transaction(string transType, string paymentType, decimal amount, string refId, string registerId, string authKey) => Write(
        ("TransType", transType), ("PaymentType", paymentType), ("Amount", SpinRequests.Amount(amount)),
        ("Tip", "0.00"), ("CashbackAmount", "0.00"), ("Frequency", "OneTime"), ("RegisterId", registerId),
        ("AuthKey", authKey ?? string.Empty), ("PrintReceipt", "No"), ("SigCapture", "No"), ("RefId", refId));

    public static string Void(string paymentType, decimal amount, string refId, string registerId, string authKey) => Write(
        ("TransType", "Void"), ("PaymentType", paymentType), ("Amount", SpinRequests.Amount(amount)), ("RegisterId", registerId), ("AuthKey", authKey ?? string.Empty), ("RefId", refId));

    public static string Status(string paymentType, string refId, string registerId, string authKey) => Write(
        ("TransType", "Status"), ("PaymentType", paymentType), ("RegisterId", registerId), ("AuthKey", authKey ?? string.Empty), ("PrintReceipt", "No"), ("RefId", refId));

    public static string Summary(string registerId, string authKey) => Write(
        ("TransType", "Report"), ("ReportType", "Summary"), ("RegisterId", registerId), ("AuthKey", authKey ?? string.Empty));

    public static string Settle(string refId, string registerId, string authKey) => Write(
        ("TransType", "Settle"), ("Param", "Close"), ("RegisterId", registerId), ("AuthKey", authKey ?? string.Empty), ("RefId", refId));

    /// <summary>
    /// The CRLF is appended before encoding, so it is part of the returned bytes.
    /// </summary>
    public static byte[] Bytes(string request) => Encoding.UTF8.GetBytes(request + "\r\n");

    private static string Write(params (string Name, string Value)[] fields)
    {
        var b = new StringBuilder("<request>");
        // Each pair becomes an element; for example, ("Tip", "0.00") gives <Tip>0.00</Tip>. Values
        // are escaped for XML, but names are appended unchanged.
        foreach (var (name, value) in fields) b.Append('<').Append(name).Append('>').Append(SecurityElement.Escape(value)).Append("</").Append(name).Append('>');
        return b.Append("</request>").ToString();
    }
}
