namespace JalmeTia.Core.Diagnostics;

/// <summary>Which log an entry goes to.</summary>
public enum ActivityStream
{
    General,
    Security
}

/// <summary>Writes a problem down and hands back what to show the cashier.</summary>
public interface IErrorLog
{
    /// <summary>
    /// The returned string is the plain message for the cashier; the exception itself goes to the
    /// log.
    /// </summary>
    string Write(string where, string plain, Exception problem);
}
