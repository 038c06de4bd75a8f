namespace JalmeTia.ViewModels.Help;

/// <summary>One task's help: its title and its steps, one line each.</summary>
public sealed record HelpTopic(string Title, IReadOnlyList<string> Steps)
{
    /// <summary>The steps as one text, a line each.</summary>
    public string Body => string.Join(Environment.NewLine, Steps);
}
