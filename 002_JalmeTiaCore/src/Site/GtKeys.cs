namespace JalmeTia.Core.Site;

/// <summary>The public keys this program trusts: the release key, the escrow key, and the
/// licence keys (with the ids of any licence keys that have been retired).</summary>
public static class GtKeys
{
    /// <summary>
    /// Trusted release key as stored; the text before the encoded key names its curve and encoding.
    /// </summary>
    public const string ReleasePublicKey = "p256:v1:MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEla2a5tfclZ9URSPOkgpl6iMOtjALclzGJwo/TXXQyv0kjn+lfuQ5ZtQiM5UChTQqezQ3b+HmX1cnsAEon47IEg==";
    public const string EscrowPublicKey = "p256:v1:MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEjBlJcB6rUtvE1Bv+DBGIAVCTp2BCZDh/VDpe78uclbyH2CWzYnFYiNZijjhsmqtyNKZkKzMjoL39o1/mTBTh1g==";
    public const int LicenceKeysSequence = 0;

    /// <summary>
    /// Check accepts a licence only if its key id resolves to one of these keys through the key
    /// set.
    /// </summary>
    public static IReadOnlyList<string> LicencePublicKeys { get; } =
    [
        "p256:v1:MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPBnypVwadFIuMfiHu6z6eho7Xbx2vi3AhEKGcz8G5T2F2K5j7Al/Gs4YsMBbvugMRHdGdawyWjz8Q1GIdSXEPA==",
    ];

    /// <summary>
    /// Empty, so no licence is currently turned away as signed by a retired key.
    /// </summary>
    public static IReadOnlyList<string> LicenceRetiredKeyIds { get; } = [];
}
