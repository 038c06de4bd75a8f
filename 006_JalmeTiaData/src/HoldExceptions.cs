namespace JalmeTia.Data;

/// <summary>A record is held, and cannot be written while the hold stands.</summary>
public sealed class HeldRecordException : InvalidOperationException
{
    /// <summary>The message opens with <paramref name="what"/>, the record in words ("This vendor").</summary>
    public HeldRecordException(string heldKey, string what)
        : base(what + " is held until a change another register made to it is taken here, so it cannot be changed yet. Try again in a moment.")
    {
        HeldKey = heldKey;
    }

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
