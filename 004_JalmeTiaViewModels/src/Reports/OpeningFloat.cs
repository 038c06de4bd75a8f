using System.Globalization;
using JalmeTia.Core;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Security;
using JalmeTia.ViewModels.Dialogs;

namespace JalmeTia.ViewModels.Reports;

/// <summary>The day's opening float: the cash a drawer starts the day with, typed once a day. Changing one already typed,
/// or typing one for a day gone by, needs the right to (<see cref="Permission.OpeningFloat"/>); the new count then stands
/// and the earlier one stays in the counts as history. A day whose Z report is taken takes no float at all.</summary>
public static class OpeningFloat
{
    /// <summary>The window's title, also the title the prompts raise it over.</summary>
    public const string Title = "Opening float";

    /// <summary>Types and records this register's opening float for a day; null when nothing was recorded.</summary>
    /// <param name="services">The register's services.</param>
    /// <param name="day">The business day the float is typed for.</param>
    /// <param name="ordered">True when the register asks for it by itself: a float already typed is then left as it
    /// is, and nothing is asked.</param>
    public static async Task<DrawerCount?> TypeAsync(RegisterServices services, DateOnly day, bool ordered = false)
    {
        var station = services.Settings.Station;
        var today = BusinessDate.Today(services.Clock);
        // A day still to come, or one closed up by its Z report at this drawer, refuses any float,
        // so the closed day's figures are never changed.
        if (DrawerCount.FloatProblem(station.RegisterNumber, day, today, services.ZReports.All()) is { } closed)
        {
            await services.Dialogs.ShowAsync(new MessageViewModel(Title, closed));
            return null;
        }

        var already = DrawerCount.LatestOf(services.DrawerCounts.All(), station.RegisterNumber, station.StationName,
            day, DrawerCountKind.OpeningFloat, RegisterNow.DrawerOf(services, day));
        if (already is not null && ordered)
        {
            return null;
        }

        // The first float of today is anyone's to type; a change, or a day gone by, is asked for
        // before the count, so nobody counts for a float that will be refused.
        if (already is not null || day < today)
        {
            AuthorizationResult sign = await services.Authorization.RequireAsync(Permission.OpeningFloat, already is null
                ? "Type the opening float for " + day.ToString("ddd d MMM", CultureInfo.InvariantCulture)
                : $"Change the opening float of {Money.Format(already.Amount)}, {already.Describe()}");
            if (!sign.Granted)
            {
                return null;
            }
        }

        var amount = new PromptViewModel(Title, already is null
                ? $"Count the cash in the drawer of {station.StationName}, and type it."
                : $"Count the cash in the drawer of {station.StationName}, and type it - it was {Money.Format(already.Amount)}, {already.Describe()}.",
            string.Empty, DrawerCount.AmountProblem);
        if (!await services.Dialogs.ShowAsync(amount))
        {
            return null;
        }

        // Who counted: the signed-in name, or asked for when nobody is signed in.
        var person = services.Authorization.CurrentOperator.AsCashier();
        string? name = person?.Name;
        if (person is null)
        {
            var who = new PromptViewModel(Title, "Who counted the drawer?", string.Empty, WhoProblem);
            if (!await services.Dialogs.ShowAsync(who))
            {
                return null;
            }

            name = who.Text.Trim();
        }

        var count = new DrawerCount(Guid.CreateVersion7(), station.RegisterNumber, station.StationName, day,
            DrawerCountKind.OpeningFloat, DrawerCount.ParseAmount(amount.Text)!.Value, person?.Id, name, services.Clock.Now);
        services.DrawerCounts.Record(count);
        services.Log.Write("Sale", "opening float for " + day.ToString("d MMM", CultureInfo.InvariantCulture) + (already is null
            ? $" {Money.Format(count.Amount)}, {count.Describe()}"
            : $" changed from {Money.Format(already.Amount)} to {Money.Format(count.Amount)}, {count.Describe()}"));
        return count;
    }

    /// <summary>A short note on the name of who counted the drawer, or null when it is usable.</summary>
    public static string? WhoProblem(string text) =>
        string.IsNullOrWhiteSpace(text) ? "Type who counted the drawer."
            : text.Trim().Length > DrawerCount.MaxNameLength ? $"A name holds at most {DrawerCount.MaxNameLength} characters."
            : null;
}
