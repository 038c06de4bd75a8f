using JalmeTia.Core;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Security;
using JalmeTia.ViewModels.Dialogs;

namespace JalmeTia.ViewModels.Reports;

/// <summary>The day's opening-float count: once recorded, the day's opening float never changes. It rejects a second count
/// rather than silently altering the recorded amount.</summary>
public static class OpeningFloat
{
    /// <summary>The window's title, also the title the prompts raise it over.</summary>
    public const string Title = "Opening float";

    /// <summary>Counts and records the day's opening float, in the shift's own currency, when none is recorded yet; when no
    /// day is open, offers once to open it first.</summary>
    /// <param name="services">The till's services.</param>
    /// <param name="day">The business day the float is counted for.</param>
    /// <param name="asked">True once the operator has been asked to open the day, so the question is not asked again.</param>
    public static async Task<DrawerCount> TypeAsync(RegisterServices services, DateOnly day, bool asked = false)
    {
        // A float already recorded for this station refuses any further count, so the recorded
        // amount is never overwritten.
        if (services.OpeningFloats.Recorded(services.Settings.Station.Station) is not null)
        {
            return DrawerCount.Failed("The opening float was already counted; it never changes once the day's first number is out.");
        }

        // Opening the day here is never followed by counting in the same call: this count always
        // fails, and the operator comes back once the day is open.
        if (!services.Cash.Start(day))
        {
            // The offer to open the day is made at most once, when the caller has not asked
            // already; declining or accepting both end this attempt.
            if (!asked && await services.Dialogs.ConfirmAsync("No day is open", "Opening the day's cash comes first: open the day's numbering now?", "Open the day", false))
            {
                await services.OpenBusinessDayAsync(day);
            }

            return DrawerCount.Failed("Open the day's cash first: after that, its opening float may be counted once.");
        }

        var prompt = new PromptViewModel(Title,
            $"Count the drawer: {DrawerTally.Glance(create: false)}. A lower reading is recorded too, when a bill is away: only a numbered sale's opening forgoes it.",
            PromptKind.Numbers)
        {
            Modal = true,
            UnitLabels = DrawerTally.UnitLabels(services.Cash.CurrentCurrency.Code),
            COD = services.Settings.Station.CashOnDelivery,
        };
        DrawerCount? count = null;
        // A cancelled prompt, or a result that is not text, counts the same as a reading that
        // fails to parse.
        if (await services.Dialogs.ShowAsync(prompt) && prompt.Result is string submitted)
        {
            count = DrawerTally.Parse(submitted, services.Cash.CurrentCurrency);
        }

        if (count is null)
        {
            return DrawerCount.Failed("The opening float was not counted.");
        }

        // The counter's name is checked before anyone is asked to sign, so a supervisor is not
        // called for a count that will be refused.
        string? problem = WhoProblem(count.Operator);
        if (problem is not null)
        {
            await services.Dialogs.MessageAsync(Title, problem);

            return DrawerCount.Failed(problem);
        }

        AuthorizationResult sign = await services.Authorization.RequireAsync(Permission.OpeningFloat, "Sign the opening float");
        if (!sign.Allowed)
        {
            return DrawerCount.Failed("No one with the right to sign the opening float stood up.");
        }

        var store = services.Settings.Store;
        var station = services.Settings.Station;
        // Allowed is taken to come with an operator, whose code and name stand as the witness.
        var supervisor = new WitnessRecord(sign.Operator!.UserCode, sign.Operator.Name, null);
        // The float is recorded only after the count is parsed, the name passes and a supervisor
        // has signed; every earlier exit records nothing.
        services.OpeningFloats.Record(
            count,
            $"{count.Operator} counted {DrawerTally.Glance(count.Count, create: false)} in {count.Currency}, witnessed by {supervisor.Name}.",
            new JalmeTia.Core.Reporting.OpeningFloat(
                store.StoreName,
                store.BranchName,
                store.Route,
                station.Station,
                day,
                new DrawerWitness(count.Operator, services.Clock.Now),
                supervisor,
                count.Currency,
                count.Total,
                new OpeningFloatDenominations(count.Count),
                services.Clock.Now,
                "First count of the day"),
            supervisor.UserCode);

        // The returned count is what was recorded; the failure paths return a failed count holding
        // the reason instead.
        return count;
    }

    /// <summary>A short note on the name of who counted the drawer, or null when it is usable.</summary>
    public static string? WhoProblem(string text) =>
        string.IsNullOrWhiteSpace(text) ? "Type who counted the drawer."
            : text.Trim().Length > 40 ? $"A name holds at most {40} characters."
            : null;
}
