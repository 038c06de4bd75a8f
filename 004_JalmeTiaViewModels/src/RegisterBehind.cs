using System;
using System.Linq;
using JalmeTia.Data;

namespace JalmeTia.ViewModels;

/// <summary>
/// Says it plainly when the server refuses this register because it is behind, and whether trying
/// again in a moment may help.
/// </summary>
public static class RegisterBehind
{
    public const string Title = "Try again in a moment";

    /// <summary>
    /// The refusal this screen needs, whether the statement came back as it is or wrapped in the
    /// aggregate queries return.
    /// </summary>
    public static RegisterBehindException? Find(Exception problem)
    {
        // Follows InnerException links until one is the refusal or an aggregate, or the chain
        // ends.
        for (var current = problem; current != null; current = current.InnerException)
        {
            if (current is RegisterBehindException refusal)
            {
                return refusal;
            }

            // An aggregate stops the chain walk, since all its inners are searched here, flattened
            // so nested groups count too.
            if (current is AggregateException aggregate)
            {
                // The first refusal found in the group is the one reported.
                return aggregate.Flatten().InnerExceptions
                    .Select(Find)
                    .FirstOrDefault(found => found != null);
            }
        }

        return null;
    }

    /// <summary>What is left of this screen when the refusal turns up later, at a search the cashier ran.</summary>
    public static string KeptRunning(RegisterBehindException refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);

        // Only a refusal marked TryAgainSoon asks the cashier to repeat the action.
        return refusal.TryAgainSoon
            ? refusal.Message + " Do it again in a moment; the program stays open."
            : refusal.Message + " The program stays open.";
    }

    /// <summary>
    /// The heading the full screen gets: a prompt to try again when that may help, otherwise that
    /// nothing was recorded.
    /// </summary>
    public static string TitleFor(RegisterBehindException refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);

        // Keeps the heading in step with KeptRunning: "Not recorded" when repeating would not
        // help.
        return refusal.TryAgainSoon ? Title : "Not recorded";
    }
}
