namespace JalmeTia.Core;

/// <summary>Which kind of build this is, as the program and the update helper both ask it.</summary>
public static class BuildFlavour
{
    /// <summary>
    /// True in a Debug build, whose developer switches and settings are honoured; false in a
    /// release build, which refuses them.
    /// </summary>
#if DEBUG
    public static bool DeveloperSwitches => true;
#else
    public static bool DeveloperSwitches => false;
#endif
}
