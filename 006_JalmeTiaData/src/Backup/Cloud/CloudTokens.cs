namespace JalmeTia.Data.Backup.Cloud;

/// <summary>What a drive's sign-in desk hands back: a short-lived access token and, where it
/// gives one, the refresh token that keeps the sign-in alive.</summary>
/// <param name="AccessToken">Sent with every request.</param>
/// <param name="RefreshToken">Spent to mint the next access token; null when the desk kept the old one.</param>
/// <param name="ExpiresAt">When the access token lapses.</param>
public sealed record CloudTokens(string AccessToken, string? RefreshToken, DateTimeOffset ExpiresAt);
