namespace JalmeTia.Core.Security;

/// <summary>
/// <c>pin_wrap_key</c> のローテーション計画。
/// Core には契約型だけ置く。
/// </summary>
public sealed record KeyRollPlan(
    string NewKeyId,
    string RetiredKeyId,
    string WrappedCurrent,
    string WrappedRetired);
