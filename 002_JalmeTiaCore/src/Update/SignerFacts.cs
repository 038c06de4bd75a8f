namespace JalmeTia.Core.Update;

/// <summary>What the signing certificate of a verified installer says about its signer.</summary>
/// <param name="Name">The certificate's simple name.</param>
/// <param name="Organisation">Its subject's organisation (O=), when it names one.</param>
/// <param name="Usages">The enhanced key usages it is made for, as OIDs.</param>
/// <param name="Anchor">The SHA-256 thumbprint of the self-issued root its chain ends in; <c>null</c> when it ends short of one.</param>
public sealed record SignerFacts(string Name, string? Organisation, IReadOnlyList<string> Usages, string? Anchor);
