namespace JalmeTia.Core;

/// <summary>Which kind of build this is, as the program and the update helper both ask it.</summary>
public static class BuildFlavour
{
    /// <summary>
    /// Whether this build honours the developer switches and settings. A build made from this tree
    /// is a release build: it refuses them, and its licence check is the one it ships with.
    /// </summary>
    public static bool DeveloperSwitches => false;
}
