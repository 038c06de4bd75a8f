namespace JalmeTia.Core.Site;

/// <summary>What <see cref="Licence.Check"/> found: missing, malformed, a retired key,
/// an unknown key, a signature that does not verify, another customer, another register,
/// a wrong length, or another request's nonce.</summary>
public enum LicenceProblem
{
    None,
    /// <summary>
    /// Check returns this for a null signed text. Licence is null.
    /// </summary>
    Missing,
    /// <summary>
    /// Parsing failed, so Licence is null. Every later problem carries the parsed licence.
    /// </summary>
    Malformed,
    UnknownKey,
    /// <summary>
    /// Reported ahead of UnknownKey because Check tests retirement first.
    /// </summary>
    RetiredKey,
    BadSignature,
    OtherCustomer,
    OtherRegister,
    WrongLength,
    WrongNonce,
}

/// <summary>One check's answer. <see cref="Licence"/> is the parsed licence whenever the
/// fields could be read.</summary>
public sealed record LicenceCheck(LicenceProblem Problem, Licence? Licence)
{
    /// <summary>True only when the licence is present, signed, and fits this register.</summary>
    public bool Good => Problem == LicenceProblem.None && Licence is not null;

    /// <summary>The check's problem in plain words (<see cref="Explain"/>).</summary>
    public string Words => Explain(Problem);

    /// <summary>The plain wording for each problem.</summary>
    public static string Explain(LicenceProblem problem) => problem switch
    {
        LicenceProblem.None => "a good licence",
        LicenceProblem.Missing => "no licence",
        LicenceProblem.Malformed => "a licence that is not in GT's format",
        LicenceProblem.UnknownKey => "a licence signed by a key this program does not trust",
        LicenceProblem.RetiredKey => "a licence signed by a licence key GT has retired",
        LicenceProblem.BadSignature => "a licence whose signature does not verify",
        LicenceProblem.OtherCustomer => "a licence for another shop",
        LicenceProblem.OtherRegister => "a licence for another register's key",
        LicenceProblem.WrongLength => "a licence that does not run 60 days (a trial licence: to the trial's end, at most 60 days)",
        LicenceProblem.WrongNonce => "a licence that does not answer this register's request",
        _ => problem.ToString(),
    };
}
