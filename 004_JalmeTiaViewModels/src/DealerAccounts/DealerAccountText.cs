/*
 * Turns a dealer balance into display text: positive means the dealer owes it, negative shows as a
 * credit of the absolute amount.
 */
namespace JalmeTia.ViewModels.DealerAccounts;

public static class DealerAccountText
{
    public static string Balance(decimal balance)
    {
        if (balance > 0) return "Owes " + JalmeTia.Core.Money.Format(balance);
        if (balance < 0) return "Credit " + JalmeTia.Core.Money.Format(-balance);
        return "Nothing owed";
    }

    public static string Short(decimal balance)
    {
        if (balance > 0) return "owes " + JalmeTia.Core.Money.Format(balance);
        if (balance < 0) return "credit " + JalmeTia.Core.Money.Format(-balance);
        // Unlike Balance, zero yields empty text, not a phrase.
        return string.Empty;
    }
}
