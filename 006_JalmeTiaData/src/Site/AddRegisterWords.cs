/*
 * Plain string constants, each a whole message ready for display. Only Other needs a value filled
 * in before showing.
 */
namespace JalmeTia.Data.Site;

/// What the register says when adding a register on the site fails.
public static class AddRegisterWords
{
    public const string TryLater = "GALBERIX's site could not add it just now - try again in a minute.";

    public const string CallerNoSeat = "This register holds none of the shop's paid places just now, so it cannot add another. Add the new computer on GALBERIX's site, or from a register that is paid for.";

    public const string NotThisRegister = "GALBERIX's site would not take this register's request, so nothing was added. Add the new computer on GALBERIX's site instead, or ask GALBERIX.";

    public const string BadRequest = "GALBERIX's site could not read what this register sent, so nothing was added. Check the code against the new computer's screen and try again.";

    /// <summary>
    /// Unlike the others, this one does not say that nothing was added, because the answer could
    /// not be read. It tells the person to check the site before trying again.
    /// </summary>
    public const string Unreadable = "GALBERIX's site answered, but not in a way this register reads - it may have added the computer. Look at the Registers page on GALBERIX's site before trying again.";

    /// <summary>
    /// Holds a {0} placeholder, so it needs string.Format with one value before display; shown
    /// unformatted, the braces appear as they are.
    /// </summary>
    public const string Other = "GALBERIX's site answered {0}, so nothing was added. Try again in a minute, or add the new computer on GALBERIX's site.";
}
