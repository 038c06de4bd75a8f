using JalmeTia.Core.Issues;

namespace JalmeTia.Data.Issues;

/// The outcome of sending an issue report to the head office.
public sealed record IssueDelivery(bool Delivered, string? RemoteId, string Message)
{
  /// <summary>
  /// Delivered always carries a remote id; NotYet always has none.
  /// </summary>
  public static IssueDelivery Stored(string remoteId, string message = "sent") =>
    new(true, remoteId, message);

  public static IssueDelivery NotYet(string why) => new(false, null, why);
}

/// The outcome of fetching a store's issues from the head office.
public sealed record IssueListResult(
  bool Reached, IReadOnlyList<IssueItem> Items, string Message)
{
  public static IssueListResult Of(IReadOnlyList<IssueItem> items) =>
    new(true, items, "up to date");

  /// <summary>
  /// Items is an empty list, never null, so callers can enumerate without checking Reached.
  /// </summary>
  public static IssueListResult Unreachable(string why) =>
    new(false, Array.Empty<IssueItem>(), why);
}

/// Shared serializer options. Enums travel as their names.
public static class IssueJson
{
  /// <summary>
  /// Web defaults give camelCase names and case-insensitive reading; the enum converter writes enum
  /// names, not numbers.
  /// </summary>
  public static System.Text.Json.JsonSerializerOptions Options { get; } = new(
    System.Text.Json.JsonSerializerDefaults.Web)
  {
    WriteIndented = true,
    Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
  };
}
