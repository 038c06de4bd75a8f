using System.Globalization;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace JalmeTia.Core.Update;

/// <summary>The one shape the record wears in the store and in a launch's memory.</summary>
/// <remarks>
/// Every value is a string but the pid, so the record round-trips through a name-to-value map
/// that an absent field simply fails to appear in; such a field reads back empty.
/// </remarks>
public static class UpdateOutcomes
{
    /// <summary>Under the hive that holds the apps the update may change anyway.</summary>
    public const string KeyPath = @"SOFTWARE\JalmeTia\Update";

    /// <summary>The press that named no release the register recognised.</summary>
    public const string Refused = "refused";

    /// <summary>A press the register acted on and the helper carried out.</summary>
    public const string Started = "started";

    /// <summary>The state a helper that found nothing wrong records.</summary>
    public const string Installed = "installed";

    /// <summary>The value the helper executable wears.</summary>
    public const string InstallerValue = "Installer";

    /// <summary>The value the launched process's pid wears.</summary>
    public const string ProcessIdValue = "ProcessId";

    /// <summary>The value the outcome's state wears.</summary>
    public const string StateValue = "State";

    /// <summary>The value the press's id wears.</summary>
    public const string RequestValue = "Request";

    /// <summary>The instant the record shares the ledger's line shape.</summary>
    public static string Stamp(DateTimeOffset at) =>
        at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>The record as the ordered values a key wears — usable before any key exists.</summary>
    public static IReadOnlyList<(string Name, object Value)> ToValues(UpdateOutcome outcome)
    {
        // A null outcome is refused before any value is listed, so no half-built list reaches a
        // store.
        ArgumentNullException.ThrowIfNull(outcome);
        // The pid is the one value left as an int, so it is written as a DWORD and every other
        // value as a string.
        return new List<(string, object)>
        {
            ("Version", outcome.Version),
            ("Detail", outcome.Detail),
            ("At", outcome.At),
            (ProcessIdValue, outcome.ProcessId),
            (InstallerValue, outcome.Installer),
            (StateValue, outcome.State),
            (RequestValue, outcome.Request)
        };
    }

    /// <summary>The record a value lookup carries, or an empty one an odd value shaped it into.</summary>
    public static UpdateOutcome FromValues(Func<string, object?> value)
    {
        // A missing lookup is refused outright; a missing value only reads back as empty.
        ArgumentNullException.ThrowIfNull(value);
        // A value that is absent or of another kind reads back as an empty string, never null.
        string Text(string name) => value(name) as string ?? "";
        return new UpdateOutcome(
            Request: Text(RequestValue),
            State: Text(StateValue),
            Version: Text("Version"),
            Detail: Text("Detail"),
            At: Text("At"),
            ProcessId: value(ProcessIdValue) is int pid ? pid : 0,
            Installer: Text(InstallerValue));
    }
}

/// <summary>The store a test uses — the outcome an update left, held.</summary>
/// <remarks>Its write history lets a test hold the refusal the register records *last*.</remarks>
public sealed class InMemoryUpdateOutcomes : IUpdateOutcomeStore
{
    /// <summary>Every outcome written, in order.</summary>
    public List<UpdateOutcome> Written { get; } = [];

    /// <summary>The outcome the store currently holds.</summary>
    public UpdateOutcome? Outcome { get; set; }

    /// <inheritdoc/>
    public UpdateOutcome? Read() => Outcome;

    /// <inheritdoc/>
    public void Write(UpdateOutcome outcome)
    {
        // The latest outcome replaces the held one, while the history keeps every write in order.
        Outcome = outcome;
        Written.Add(outcome);
    }
}

/// <summary>The record, where the registry is the voice both processes raise.</summary>
/// <remarks>
/// A failed write surfaces to the caller: the helper logs it, and a register that would lose a
/// press states the loss rather than logging past it.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class RegistryUpdateOutcomes : IUpdateOutcomeStore
{
    /// <inheritdoc/>
    public UpdateOutcome? Read()
    {
        try
        {
            // The 64-bit view is opened explicitly so a 32-bit process reads the same key as a
            // 64-bit one.
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                RegistryView.Registry64);
            using var key = hive.OpenSubKey(UpdateOutcomes.KeyPath);
            // An absent key means no outcome has ever been recorded, which is told apart from an
            // empty record.
            return key is null ? null : UpdateOutcomes.FromValues(key.GetValue);
        }
        catch (Exception exception) when (
            exception is System.Security.SecurityException
                      or UnauthorizedAccessException
                      or IOException)
        {
            // Only access and I/O failures are absorbed here; any other exception still reaches
            // the caller.
            return null;   // the hive is not to be read: the launch reports what it has
        }
    }

    /// <inheritdoc/>
    public void Write(UpdateOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
            RegistryView.Registry64);
        // Creates the key when it is absent, so the first write needs no earlier setup.
        using var key = hive.CreateSubKey(UpdateOutcomes.KeyPath, writable: true);

        foreach (var (name, value) in UpdateOutcomes.ToValues(outcome))
        {
            // A DWORD holds the pid exactly, and FromValues reads it back only when it is an int.
            key.SetValue(name, value, value is int ? RegistryValueKind.DWord
                                                   : RegistryValueKind.String);
        }
    }
}
