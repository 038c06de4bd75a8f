using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.App;

/// <summary>
/// The windows' captions, marked as such when the workstation is flagged a demo machine.
/// </summary>
internal static class WindowTitles
{
    /// <summary>The sales register's caption; the title the program opens into.</summary>
    public const string Register = "GT-Mall-Manager - Sales Register";
    /// <summary>
    /// The bare product name, without a window's own part.
    /// </summary>
    public const string Product = "GT-Mall-Manager";

    /// <summary>Whether the workstation is flagged a demo machine.</summary>
    public static bool Demo { get; set; }

    /// <summary>The caption, marked when the workstation is a demo machine.</summary>
    public static string For(string? title) => DemoTitle.For(title, Demo);
}

/// <summary>Shows a window's title through <see cref="WindowTitles.For"/>.</summary>
internal sealed class DemoTitleConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// One shared instance, since the converter keeps no state.
    /// </summary>
    public static DemoTitleConverter Instance { get; } = new();

    /// <summary>
    /// A value that is not a string reaches For as null.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        WindowTitles.For(value as string);

    /// <summary>
    /// Titles bind one way; converting back always throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException("A window's title is only shown.");
}
