using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalmeTia.Data.Backup.Cloud;

/// <summary>
/// The OAuth 2.0 device authorization grant (RFC 8628) against one provider's sign-in desk:
/// ask for a code, poll until the person has signed in, and later spend the refresh token
/// for fresh access tokens.
/// </summary>
public sealed class OAuthDeviceFlow(CloudApp app, HttpClient http, Func<DateTimeOffset> now)
{
    private const string DeviceGrant = "urn:ietf:params:oauth:grant-type:device_code";

    /// <summary>The app the person signs in to.</summary>
    public CloudApp App { get; } = app ?? throw new ArgumentNullException(nameof(app));

    /// <summary>Asks the desk for a code to show the person.</summary>
    public async Task<DeviceCode> StartAsync(CancellationToken cancellationToken = default)
    {
        var (reply, error) = await PostAsync(App.DeviceEndpoint, new() { ["client_id"] = App.ClientId, ["scope"] = App.Scope }, cancellationToken).ConfigureAwait(false);
        // Google names the address verification_url, RFC 8628 verification_uri.
        var where = reply?.VerificationUri ?? reply?.VerificationUrl;
        if (reply?.DeviceCode is not { Length: > 0 } || reply.UserCode is not { Length: > 0 } || !Uri.TryCreate(where, UriKind.Absolute, out var uri))
        {
            throw new CloudSignInException($"{App.DriveName} did not give a code to sign in with{Said(error)}.");
        }
        // RFC 8628: without an interval the client waits five seconds between polls.
        return new DeviceCode(reply.UserCode, uri, reply.DeviceCode,
            TimeSpan.FromSeconds(reply.Interval is > 0 ? reply.Interval.Value : 5),
            now() + TimeSpan.FromSeconds(reply.ExpiresIn ?? 900));
    }

    /// <summary>One poll: the tokens once the person has signed in, else null, and whether the
    /// desk asked to be polled less often.</summary>
    public async Task<(CloudTokens? Tokens, bool SlowDown)> PollAsync(DeviceCode code, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(code);
        if (now() >= code.ExpiresAt)
        {
            throw new CloudSignInException($"The code for {App.DriveName} ran out before the sign-in was finished.");
        }
        var form = Form(new() { ["grant_type"] = DeviceGrant, ["device_code"] = code.Code });
        var (reply, error) = await PostAsync(App.TokenEndpoint, form, cancellationToken).ConfigureAwait(false);
        return error?.Error switch
        {
            null => (Tokens(reply), false),
            "authorization_pending" => (null, false),
            "slow_down" => (null, true),
            "access_denied" or "authorization_declined" => throw new CloudSignInException($"The sign-in to {App.DriveName} was refused."),
            "expired_token" => throw new CloudSignInException($"The code for {App.DriveName} ran out before the sign-in was finished."),
            _ => throw new CloudSignInException($"{App.DriveName} did not finish the sign-in{Said(error)}."),
        };
    }

    /// <summary>Spends the refresh token for a fresh access token.</summary>
    public async Task<CloudTokens> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(refreshToken);
        var form = Form(new() { ["grant_type"] = "refresh_token", ["refresh_token"] = refreshToken, ["scope"] = App.Scope });
        var (reply, error) = await PostAsync(App.TokenEndpoint, form, cancellationToken).ConfigureAwait(false);
        if (error is not null)
        {
            throw new CloudSignInException(error.Error == "invalid_grant"
                ? $"{App.DriveName} no longer takes this register's sign-in: connect it again in Settings > Backup."
                : $"{App.DriveName} would not renew the sign-in{Said(error)}.");
        }
        return Tokens(reply);
    }

    /// <summary>The client's own fields beside the grant's.</summary>
    private Dictionary<string, string> Form(Dictionary<string, string> fields)
    {
        fields["client_id"] = App.ClientId;
        if (App.ClientSecret is { Length: > 0 } secret) fields["client_secret"] = secret;
        return fields;
    }

    private CloudTokens Tokens(Reply? reply) => reply?.AccessToken is { Length: > 0 } access
        ? new CloudTokens(access, reply.RefreshToken, now() + TimeSpan.FromSeconds(reply.ExpiresIn ?? 3600))
        : throw new CloudSignInException($"{App.DriveName} answered the sign-in without a token.");

    private static string Said(ErrorReply? error) => error is null ? string.Empty
        : string.Create(CultureInfo.InvariantCulture, $" ({error.Description ?? error.Error})");

    /// <summary>Posts a form; an OAuth error body comes back as the error, anything unreadable
    /// or unreachable as a sign-in failure.</summary>
    private async Task<(Reply? Reply, ErrorReply? Error)> PostAsync(Uri endpoint, Dictionary<string, string> form, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.PostAsync(endpoint, new FormUrlEncodedContent(form), cancellationToken).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return (JsonSerializer.Deserialize<Reply>(text), null);
            }
            var error = text.Length > 0 && text.TrimStart().StartsWith('{') ? JsonSerializer.Deserialize<ErrorReply>(text) : null;
            return (null, error is { Error: not null }
                ? error
                : new ErrorReply(string.Create(CultureInfo.InvariantCulture, $"{(int)response.StatusCode}"), response.ReasonPhrase));
        }
        catch (HttpRequestException e)
        {
            throw new CloudSignInException($"{App.DriveName} could not be reached ({e.Message}).", e);
        }
        catch (JsonException e)
        {
            throw new CloudSignInException($"{App.DriveName} answered the sign-in with something unreadable.", e);
        }
    }

    private sealed record Reply(
        [property: JsonPropertyName("device_code")] string? DeviceCode,
        [property: JsonPropertyName("user_code")] string? UserCode,
        [property: JsonPropertyName("verification_uri")] string? VerificationUri,
        [property: JsonPropertyName("verification_url")] string? VerificationUrl,
        [property: JsonPropertyName("interval")] int? Interval,
        [property: JsonPropertyName("expires_in")] int? ExpiresIn,
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken);

    private sealed record ErrorReply(
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("error_description")] string? Description);
}
