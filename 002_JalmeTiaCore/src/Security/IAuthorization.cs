using System;
using System.Threading.Tasks;

namespace JalmeTia.Core.Security;

/// <summary>
/// 認可契約スキーマ。
/// 異常・失敗は <see cref="AccessDecision"/> / <see cref="AuthorizationResult"/> に載せて
/// 返し、例外にしない。<see cref="AllowAllAuthorization"/> は常時許可の
/// 実装で、既存コードに配線する。
/// </summary>
public interface IAuthorization
{
    /// <summary>現在の操作者。</summary>
    Operator CurrentOperator { get; }

    /// <summary>サインインが現場運用の定常状態かどうか。</summary>
    bool SignInRequired { get; }

    /// <summary>操作者が切り替わったとき。</summary>
    event EventHandler OperatorChanged;

    /// <summary>UI 駆動の認可。</summary>
    AccessDecision Check(Permission permission);

    /// <summary>
    /// アクション駆動の認可。UI 駆動 <see cref="Check"/> とは別の入口。
    /// </summary>
    Task<AuthorizationResult> RequireAsync(Permission permission, string reason);

    /// <summary>
    /// アクション駆動の認可（管理者 PIN 昇格ダイアログの動線）。
    /// <paramref name="whilePrompting"/> は呼び出し側 UI が昇格プロンプト表示中だけ
    /// 使う状態フラグのラッパーを受け取る。共有経路（Core）は UI 型に依存しない。
    /// 既定実装は <paramref name="whilePrompting"/> を使わず、2 引数版に委ねる。
    /// </summary>
    Task<AuthorizationResult> RequireAsync(Permission permission, string reason,
        Action<Action>? whilePrompting)
        => RequireAsync(permission, reason);
}

/// <summary>
/// 常時許可の実装。操作者は常にステーション名の操作者となり、
/// どの権限も許可する。
/// </summary>
public sealed class AllowAllAuthorization : IAuthorization
{
    /// <summary>
    /// Read on every access rather than once, so a renamed station shows up in the next stamp.
    /// </summary>
    private readonly Func<string> _stationName;

    public AllowAllAuthorization(Func<string> stationName)
    {
        _stationName = stationName;
    }

    /// <summary>
    /// A new station operator is built on each read from the current name.
    /// </summary>
    public Operator CurrentOperator => Operator.Station(_stationName());

    public bool SignInRequired => false;

    public event EventHandler OperatorChanged
    {
        // No handlers are stored, since the operator never changes here and the event never fires.
        add { }
        remove { }
    }

    /// <summary>
    /// Every permission is allowed, with no check against the permission value.
    /// </summary>
    public AccessDecision Check(Permission permission) => AccessDecision.Allowed;

    /// <summary>
    /// Completes synchronously; the three-argument overload falls back here, so whilePrompting is
    /// never invoked.
    /// </summary>
    public Task<AuthorizationResult> RequireAsync(Permission permission, string reason)
        => Task.FromResult(AuthorizationResult.Allowed(CurrentOperator));
}
