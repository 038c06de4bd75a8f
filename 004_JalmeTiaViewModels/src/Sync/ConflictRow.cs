using JalmeTia.Core.Sync;

namespace JalmeTia.ViewModels.Sync;

/// <summary>One conflict's choice in the list, read as one line in register language.</summary>
public sealed record ConflictChoiceRow(string Key, ConflictChoice Choice)
{
    /// <summary>What is kept or given up, and how to choose - the figure that leads the line.</summary>
    public string Heading => Key + "  " + Choice.Label;

    /// <summary>What it does, read after it.</summary>
    public string Does => Choice.Does;
}

/// <summary>One conflict in the list: what it concerns, and what was chosen for it so far.</summary>
public sealed record ConflictRow(SyncConflict Conflict)
{
    /// <summary>What it concerns, read before how far it has got.</summary>
    public string Title => Conflict.Title;

    /// <summary>What chosen so far means, in register language.</summary>
    public string Words => Conflict.Words;

    /// <summary>The whole row for a screen reader.</summary>
    public string AccessibleName => Title + ". " + Words;
}
