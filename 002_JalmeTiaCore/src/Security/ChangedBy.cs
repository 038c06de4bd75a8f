using System;

namespace JalmeTia.Core.Security;

/// <summary>
/// 変更者スタンプ。<see cref="Operator"/> と <see cref="AdminPinEntered"/> は
/// 一種の整合した組であり、片方だけ埋めるヘルパーは存在させない。
/// </summary>
/// <remarks>
/// 設計判断: <see cref="Of"/> は <see cref="AuthorizationResult"/> 専用。
/// </remarks>
public sealed record ChangedBy(Operator Operator, bool AdminPinEntered = false)
{
    /// <summary>
    /// 認可済みの結果だけから生成する。片方だけ埋まった状態を作らせない唯一のパス。
    /// </summary>
    public static ChangedBy Of(AuthorizationResult auth)
    {
        // A null result is rejected here, so a stamp built through Of always carries the operator
        // and PIN flag from one authorization.
        ArgumentNullException.ThrowIfNull(auth);
        // Both fields come from the same result, so the operator and the PIN flag stay a matched
        // pair.
        return new ChangedBy(auth.Operator, auth.AdminPinEntered);
    }

    /// <summary>
    /// nullable 版。<see cref="AuthorizationResult.IsAllowed"/> ガードの直後で使うときに
    /// null unwrap の二段構えを避けるために用意する。
    /// </summary>
    public static ChangedBy? OfOrNull(AuthorizationResult? auth)
        => auth is null ? null : Of(auth);
}
