using System.Net.Http;
using System.Security.Authentication;

namespace JalmeTia.Core.Site;

/// <summary>Why a call to GALBERIX's site got no useful answer, said for a person: a heading, what
/// it means and what to do, and the detail for a report.</summary>
public sealed record SiteFailure(SiteFailureKind Kind, string Detail)
{
    /// <summary>What went wrong, in a few words.</summary>
    public string Heading => Kind switch
    {
        SiteFailureKind.NoInternet => "No internet",
        SiteFailureKind.NameNotFound => "GALBERIX's site not found",
        SiteFailureKind.NoConnection => "GALBERIX's site not reached",
        SiteFailureKind.TimedOut => "No answer in time",
        SiteFailureKind.NotSecure => "Connection not secure",
        SiteFailureKind.Firewall => "Stopped by the site's firewall",
        SiteFailureKind.ClockOut => "This computer's clock is out",
        _ => "GALBERIX's site had trouble",
    };

    /// <summary>What it means, and what to do about it.</summary>
    public string Explanation => Kind switch
    {
        SiteFailureKind.NoInternet => "This computer has no network connection. Check its cable or Wi-Fi, then try again.",
        SiteFailureKind.NameNotFound => "This computer could not look GALBERIX's site up: its internet connection is not working, or something on this network blocks the name.",
        SiteFailureKind.NoConnection => "GALBERIX's site could not be reached: the site may be down, or something on this network blocks it. Try again in a while.",
        SiteFailureKind.TimedOut => "GALBERIX's site did not answer in time: the connection may be slow. Try again.",
        SiteFailureKind.NotSecure => "This computer did not accept GALBERIX's site's certificate. Check the computer's date and time, or ask GALBERIX.",
        SiteFailureKind.Firewall => SiteClient.ChallengeMessage,
        SiteFailureKind.ClockOut => "This computer's date and time are too far from GALBERIX's site's. Set them right, then try again.",
        _ => "GALBERIX's site could not answer just now. Try again in a few minutes.",
    };

    /// <summary>One line for a log or a report.</summary>
    public string Summary => Heading + ": " + Explanation;

    /// <summary>The failure a response is, or null when it is a good answer or was never sent.</summary>
    public static SiteFailure? Of(SiteResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        if (response.IsSuccess || response.Outcome is SiteOutcome.Held) return null;
        var kind = response.Outcome switch
        {
            SiteOutcome.TimedOut => SiteFailureKind.TimedOut,
            SiteOutcome.Challenged => SiteFailureKind.Firewall,
            SiteOutcome.Offline when !response.NetworkAvailable => SiteFailureKind.NoInternet,
            SiteOutcome.Offline when Inner<AuthenticationException>(response.Error) => SiteFailureKind.NotSecure,
            SiteOutcome.Offline when response.Error is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } => SiteFailureKind.NameNotFound,
            SiteOutcome.Offline => SiteFailureKind.NoConnection,
            _ when response.Refusal is SiteRefusal.ClockSkew => SiteFailureKind.ClockOut,
            _ => SiteFailureKind.ServerTrouble,
        };
        return new SiteFailure(kind, response.Message);
    }

    private static bool Inner<T>(Exception? error) where T : Exception
    {
        for (var inner = error; inner is not null; inner = inner.InnerException)
            if (inner is T) return true;
        return false;
    }
}
