namespace JalmeTia.Core.Update;

/// <summary>The signer an installer must have, held against what its certificate says.</summary>
public static class SigningIdentity
{
    /// <summary>The code-signing key usage.</summary>
    public const string CodeSigning = "1.3.6.1.5.5.7.3.3";

    /// <summary>Why <paramref name="facts"/> are not the expected signer's, or <c>null</c> when they are.</summary>
    public static string? Problem(SignerFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        if (!facts.Usages.Contains(CodeSigning))
        {
            return "its signing certificate is not one for signing code";
        }

        if (!string.Equals(facts.Organisation, InstallerCheck.Publisher, StringComparison.Ordinal))
        {
            return "its signing certificate names " + (facts.Organisation ?? "no organisation") + ", not " + InstallerCheck.Publisher;
        }

        return facts.Anchor is null ? "its signing certificate's chain does not end in a root" : null;
    }
}
