namespace JalmeTia.Devices.Payments.Spin;

/// <summary>
/// The interesting fields of an IPOSPays <b>Transaction</b> object.
/// </summary>
/// <remarks>
/// A Transaction carries a status, the operation code, a type and THREE amounts — Amount,
/// Fee and Total. <c>ReferenceId</c> is optional.
/// </remarks>
public sealed record IPosPaysTransaction(
    string? Status,
    string? Code,
    string? Type,
    decimal? Amount,
    decimal? Fee,
    decimal? Total,
    string? Brand,
    string? Last4,
    string? Reference,
    string? AuthCode,
    string? ReferenceId = null);
