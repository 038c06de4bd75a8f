namespace JalmeTia.Data;

/// <summary>A record is held, and cannot be written while the hold stands.</summary>
public sealed class HeldRecordException : InvalidOperationException
{
    /// <summary>The key of the hold that stands on the record.</summary>
    public string HeldKey { get; }
}

/// <summary>A hold has moved since it was read.</summary>
public sealed class HoldMovedException : InvalidOperationException
{
    /// <summary>
    /// Only the message is taken, so the caller has to say in it which hold moved.
    /// </summary>
    public HoldMovedException(string message)
        : base(message)
    {
    }
}
