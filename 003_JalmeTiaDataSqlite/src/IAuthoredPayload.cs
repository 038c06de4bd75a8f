using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// A recording payload that carries who authored it and whether the admin PIN was entered.
/// </summary>
internal interface IAuthoredPayload
{
    /// <summary>
    /// Who recorded the payload.
    /// </summary>
    Operator By { get; }
    bool AdminPinEntered { get; }
}
