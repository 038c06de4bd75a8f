using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using JalmeTia.Core.Site;

namespace JalmeTia.Core.Security;

/// What an entry that did not pass the source's authentication standing on its own carries
/// in its place (RegisterEntry's Proof). Three kinds, in the order the format offers them:
/// an admin's own approval; the site's word delivered under its key (a site licence or a site
/// instruction); and carried — the entry carries forward records that each travel with their
/// own proof.
public sealed record RegisterChangeProof
{
  /// <summary>
  /// These strings are written into stored proofs; changing one stops older entries from being
  /// recognised.
  /// </summary>
  public const string AdminKind = "admin";
  public const string SiteLicenceKind = "site-licence";
  public const string SiteInstructionKind = "site-instruction";
  public const string CarriedKind = "carried";
  /// <summary>
  /// The predecessor text for a record that supersedes nothing.
  /// </summary>
  public const string NewRegister = "new";

  public required string Kind { get; init; }

  /// admin only — the admin's config id and Administration's name for them.
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string AdminId { get; init; }

  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string AdminName { get; init; }

  /// admin only — the admin's signature over the record's identity.
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string Signature { get; init; }

  /// admin only, and only when the record it signs supersedes one. Bound carries the
  /// admin's signature over the record's identity AND this predecessor. Signature without a
  /// predecessor stays what it always was; predecessor without bound signature is a
  /// malformed proof.
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string Predecessor { get; init; }

  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string Bound { get; init; }

  /// site-licence / site-instruction only — the signed words, exactly as the site's signing
  /// process wrote them.
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public SignedText Site { get; init; }

  /// carried only — the entries this record carries forward, in order. Each one travels
  /// with its own proof, which is how one record's carries stay one link deep.
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public IReadOnlyList<CarriedSource> Sources { get; init; }

  public static RegisterChangeProof Carried { get; } = new() { Kind = CarriedKind };

  /// The text an admin's signature is carried over when it approves a record superseding
  /// another: the entry's content followed by the named record's identity.
  public static string BoundContent(RegisterRecord record, string predecessor)
  {
    ArgumentNullException.ThrowIfNull(record);
    // The newline and label separate the two parts, so no content can be taken for a different
    // content and predecessor.
    return record.SignedContent() + "\npredecessor: " + predecessor;
  }

  /// The identity a change names as its predecessor: the hash of the entry's content
  /// together with what its proof committed to, or the entry's id when it committed to
  /// nothing. Lowercase hex.
  public static string PredecessorOf(RegisterRecord record, Guid entryId)
  {
    ArgumentNullException.ThrowIfNull(record);

    // With no approval to commit to, the entry id stands in, so two identical proofless entries
    // still hash differently.
    var proof = ApprovalOf(record.Proof) is { Length: > 0 } approval ? approval : "entry:" + entryId.ToString("D");
    return Convert.ToHexStringLower(SHA256.HashData(
      Encoding.UTF8.GetBytes(record.SignedContent() + "\napproval: " + proof)));
  }

  /// What the entry's proof committed to when the entry was made — the text its successor
  /// names. Null when the entry has no proof to commit to.
  public static string ApprovalOf(RegisterChangeProof proof)
  {
    // A bound signature wins over the plain one. Empty means a known kind whose signature or
    // instruction did not read; null means no proof or an unknown kind, including carried.
    return proof?.Kind switch
    {
      AdminKind when proof.Bound is { Length: > 0 } bound
        => RegisterSignatures.Canonical(bound) is { } canonical ? "admin-bound:" + canonical : string.Empty,
      AdminKind when proof.Signature is { Length: > 0 } signature
        => RegisterSignatures.Canonical(signature) is { } canonical ? "admin:" + canonical : string.Empty,
      SiteLicenceKind when proof.Site?.Signature is { Length: > 0 } signature
        => RegisterSignatures.Canonical(signature) is { } canonical ? proof.Kind + ":" + canonical : string.Empty,
      SiteInstructionKind
        => JalmeTia.Core.Site.SiteInstruction.Parse(proof.Site?.Text) is { } note
          ? proof.Kind + ":" + note.Customer + ":" + note.Sequence.ToString(CultureInfo.InvariantCulture)
          : string.Empty,
      _ => null
    };
  }

  public static RegisterChangeProof Admin(AdminApprovalSigner signer, RegisterRecord record,
    string predecessor)
  {
    ArgumentNullException.ThrowIfNull(signer);
    ArgumentNullException.ThrowIfNull(record);
    ArgumentException.ThrowIfNullOrWhiteSpace(predecessor);

    // The plain signature is still made, so a reader that ignores Bound sees an ordinary approval.
    return Admin(signer, record) with
    {
      Predecessor = predecessor,
      Bound = signer.Sign("register-approval",
        BoundContent(record, predecessor))
    };
  }

  public static RegisterChangeProof Admin(AdminApprovalSigner signer, RegisterRecord record)
  {
    ArgumentNullException.ThrowIfNull(signer);
    ArgumentNullException.ThrowIfNull(record);

    return new RegisterChangeProof
    {
      Kind = AdminKind,
      AdminId = signer.AdminId,
      AdminName = signer.AdminName,
      Signature = signer.Sign("register-approval", record.SignedContent())
    };
  }

  public static RegisterChangeProof SiteLicence(SignedText licence)
  {
    ArgumentNullException.ThrowIfNull(licence);
    return new RegisterChangeProof { Kind = SiteLicenceKind, Site = licence };
  }

  public static RegisterChangeProof SiteInstruction(SignedText instruction)
  {
    ArgumentNullException.ThrowIfNull(instruction);
    return new RegisterChangeProof { Kind = SiteInstructionKind, Site = instruction };
  }

  public static RegisterChangeProof CarriedFrom(IEnumerable<CarriedSource> sources)
  {
    ArgumentNullException.ThrowIfNull(sources);
    return new RegisterChangeProof { Kind = CarriedKind, Sources = [.. sources] };
  }

  /// Whether the proof is one the format defines and complete enough to attempt — the
  /// shape, not the signature. Null when it is.
  public string Problem()
  {
    // The checks run in order and the first one that fails is reported; a known kind that passes
    // all of them gives null.
    return Kind switch
    {
      AdminKind when string.IsNullOrWhiteSpace(AdminId)
        => "an admin's approval names the admin",
      AdminKind when string.IsNullOrWhiteSpace(Signature)
        => "an admin's approval carries their signature",
      AdminKind when (Predecessor == null) != (Bound == null)
        => "an admin's approval bound to the record it supersedes names that record and carries the bound signature, both",
      AdminKind when Predecessor is { } predecessor && predecessor != NewRegister && !IsHash(predecessor)
        => "an admin's approval names the record it supersedes as new or by its hash",
      SiteLicenceKind or SiteInstructionKind when Site is not { Text.Length: > 0, Signature.Length: > 0 }
        => "Halloran's word is a signed document",
      CarriedKind when Sources is { } sources && sources.Any(source
        => source?.Record is null || source.Record.Problem() != null
          || source.Record.Proof?.Kind == CarriedKind)
        => "a carry's sources are sound records with their own proofs, none itself a carry",
      AdminKind or SiteLicenceKind or SiteInstructionKind or CarriedKind => null,
      _ => "'" + Kind + "' is not a kind of proof this program knows"
    };
  }

  /// <summary>
  /// Lowercase only: uppercase hex fails here, matching Convert.ToHexStringLower.
  /// </summary>
  private static bool IsHash(string text) => text.Length == 64 && text.All(char.IsAsciiHexDigitLower);

  public string Describe()
  {
    return Kind switch
    {
      AdminKind => "approved by " + (AdminName ?? AdminId),
      SiteLicenceKind => "on Halloran's site's word (the owner added that computer there)",
      SiteInstructionKind => "on Halloran's site's instruction",
      CarriedKind => "carried forward",
      _ => Kind
    };
  }
}
