using JalmeTia.Core.Security;

namespace JalmeTia.Core.Sales;

/// <summary>Who approved a dealer discount, and by which PIN - so a discount always answers "who said it was all right". A
/// cashier's own sign-in is a fine approval; a manager's is stamped as an admin PIN.</summary>
/// <remarks>Built from a login result that was GRANTED - never from the typed PIN.</remarks>
public sealed record DiscountApproval(Operator ApprovedBy, bool AdminPinEntered)
{
    public static DiscountApproval From(AuthorizationResult authorized)
    {
        ArgumentNullException.ThrowIfNull(authorized);

        // A refused login never becomes an approval; its own refusal words are thrown, with "Not
        // allowed." when it gives none.
        if (!authorized.Granted)
            throw new InvalidOperationException(authorized.Refusal ?? "Not allowed.");

        // The admin flag is copied from the grant, so Summary can say "(admin PIN)" only when the
        // login step said so.
        return new DiscountApproval(authorized.Operator, authorized.AdminPinEntered);
    }

    /// <summary>The words the card and its note draw - one spelling, so the slip and the drawer row match letter for letter.</summary>
    public string Summary => "approved by " + ApprovedBy.Name + (AdminPinEntered ? " (admin PIN)" : string.Empty);
}
