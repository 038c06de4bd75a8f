namespace JalmeTia.Core.Security;

/// <summary>What kind of person is at the till.</summary>
public enum OperatorKind
{
    /// <summary>No one is signed in: the till itself, named after its station.</summary>
    Station,

    /// <summary>A signed-in cashier.</summary>
    Cashier,

    /// <summary>The administrator.</summary>
    Admin,
}

/// <summary>
/// Who does something. <see cref="Id"/> is the login name (or <c>station:name</c> when nobody is signed in)
/// -- what a signature is about; <see cref="Name"/> is what a receipt shows.
/// </summary>
public sealed record Operator(string Id, string Name, OperatorKind Kind)
{
    /// <summary>The face the till presents before anyone has signed in.</summary>
    public static Operator Station(string stationName) => new("station:" + stationName, stationName, OperatorKind.Station);

    /// <summary>
    /// Unlike Station, no prefix is added, so the id is taken as given.
    /// </summary>
    public static Operator Cashier(string id, string name) => new(id, name, OperatorKind.Cashier);

    /// <summary>
    /// Admin differs from Cashier only in Kind; both count as a signed-in person for AsCashier.
    /// </summary>
    public static Operator Admin(string id, string name) => new(id, name, OperatorKind.Admin);

    /// <summary>The operator when a person is signed in (<see cref="OperatorKind.Cashier">cashier</see> or
    /// <see cref="OperatorKind.Admin">admin</see>); <see langword="null"/> for the station.</summary>
    public Operator? AsCashier() => Kind is OperatorKind.Cashier or OperatorKind.Admin ? this : null;
}

/// <summary>
/// The result of a door question: granted (by whoever signed in, or behind the administrator's PIN)
/// or refused, and a refusal says why.
/// </summary>
public sealed record AuthorizationResult(bool Granted, Operator? Operator, bool AdminPinEntered, string? Refusal)
{
    public static AuthorizationResult Allowed(Operator? op) => new(true, op, false, null);
    /// <summary>
    /// AdminPinEntered is true only here, marking a grant that came from the admin PIN rather than
    /// the sign-in.
    /// </summary>
    public static AuthorizationResult AllowedByAdmin(Operator? op) => new(true, op, true, null);
    /// <summary>
    /// A refusal keeps the operator, so the record still says who was refused.
    /// </summary>
    public static AuthorizationResult Refused(Operator? op, string reason) => new(false, op, false, reason);
}
