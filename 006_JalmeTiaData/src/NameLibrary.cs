using JalmeTia.Core.Security;

namespace JalmeTia.Data;

/// <summary>How one register names another in what it says: by the number, as the shop's list
/// names a register with no name of its own.</summary>
public static class NameLibrary
{
    /// <summary>The register another one is listed as.</summary>
    public static string Other(int register) => RegisterRecord.DefaultName(register);

    /// <summary>The computer at the other end, by the number it says it is.</summary>
    public static string Computer(int register) => "the computer that says it is " + RegisterRecord.DefaultName(register);
}
