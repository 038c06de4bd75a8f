namespace JalmeTia.Data.Backup;

/// <summary>GT's site refused a request for the shop's company key, in words to show.</summary>
public sealed class CompanyKeyRefusedException(CompanyKeyRefusal refusal, string message) : Exception(message)
{
    /// <summary>Why it was refused.</summary>
    public CompanyKeyRefusal Refusal { get; } = refusal;
}

/// <summary>GT's site would not start the shop fresh; nothing was started.</summary>
public sealed class StartFreshRefusedException(string message) : Exception(message);
