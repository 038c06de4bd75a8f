namespace JalmeTia.Data.Sqlite;

/// <summary>The company's entry-sealing key, supplied by the shell.</summary>
public interface ICompanyKeySource
{
    /// Returns the company key.
    byte[] CompanyKey();
}
