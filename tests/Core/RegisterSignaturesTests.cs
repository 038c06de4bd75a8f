/*
 * Tests register signing. It covers signatures bound to a purpose and a text, a keyring that keeps
 * and reloads its key through a store, and one canonical form for a signature and its mirrored
 * twin. It also covers how an identity yields its fingerprint and pairing code, and that an
 * admin's approval covers a register record only as it was signed. Signatures pass between Sign,
 * Verify and Canonical as Base64 strings.
 */
using System.Security.Cryptography;
using System.Text;
using JalmeTia.Core.Security;

namespace JalmeTia.Tests.Core;

public sealed class RegisterSignaturesTests
{
    [Fact]
    public void A_registers_signature_verifies_for_its_text_and_purpose_only()
    {
        using var signer = new EphemeralRegisterSigner(3);
        using var other = new EphemeralRegisterSigner(3);
        // The purpose is part of what is signed, so the same text checked under restore fails, as
        // do a changed text and a string that is not a signature.
        var signature = RegisterSignatures.Sign(signer, "entry", "sale 3-1042");

        Assert.True(RegisterSignatures.Verify(signer.Identity, "entry", "sale 3-1042", signature));
        Assert.False(RegisterSignatures.Verify(signer.Identity, "entry", "sale 3-1043", signature));
        Assert.False(RegisterSignatures.Verify(signer.Identity, "restore", "sale 3-1042", signature));
        // other has the same number 3 but its own key, so verification turns on the key, not the
        // number.
        Assert.False(RegisterSignatures.Verify(other.Identity, "entry", "sale 3-1042", signature));
        Assert.False(RegisterSignatures.Verify(signer.Identity, "entry", "sale 3-1042", "not a signature"));
    }

    [Fact]
    public void A_keyring_keeps_its_key_in_the_store_and_signs_as_the_same_register_after_a_reload()
    {
        var store = new InMemoryRegisterKeyStore(supportsPlatformKeys: false);
        // Platform key storage is off, so the key goes through the given wrapper into the
        // in-memory store.
        using var keyring = new RegisterKeyring(new DevelopmentKeyWrapper("till"), store, 2, platform: PlatformKeyStores.None);
        var signature = keyring.Sign("entry", Encoding.UTF8.GetBytes("x"));
        var identity = keyring.Identity;

        // After Reload the stored text starts with KeyTag, and the identity and a signature made
        // before the reload still check, so the key was read back, not made anew.
        keyring.Reload();
        Assert.StartsWith(RegisterKeyring.KeyTag, store.Load());
        Assert.Equal(identity, keyring.Identity);
        Assert.True(RegisterSignatures.Verify(identity, "entry", Encoding.UTF8.GetBytes("x"), signature));
    }

    [Fact]
    public void A_signature_and_its_mirror_have_one_canonical_form()
    {
        using var signer = new EphemeralRegisterSigner(1);
        var signature = signer.Sign("entry", Encoding.UTF8.GetBytes("x"));
        // The decoded signature is 64 bytes. The first 32 are left alone, and the last 32 are read
        // as an unsigned big-endian number s.
        var bytes = Convert.FromBase64String(signature);
        var n = new System.Numerics.BigInteger(Convert.FromHexString("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551"), isUnsigned: true, isBigEndian: true);
        var s = new System.Numerics.BigInteger(bytes.AsSpan(32), isUnsigned: true, isBigEndian: true);
        (n - s).ToByteArray(isUnsigned: true, isBigEndian: true).CopyTo(bytes, 32 + 32 - (n - s).GetByteCount(isUnsigned: true));
        var mirror = Convert.ToBase64String(bytes);

        // The mirror is a different string yet still verifies, and Canonical maps both to one
        // value.
        Assert.NotEqual(signature, mirror);
        Assert.True(RegisterSignatures.Verify(signer.Identity, "entry", Encoding.UTF8.GetBytes("x"), mirror));
        Assert.Equal(RegisterSignatures.Canonical(signature), RegisterSignatures.Canonical(mirror));
    }

    [Fact]
    public void An_identity_is_its_public_key_with_a_fingerprint_and_a_pairing_code_a_person_can_type()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var identity = RegisterIdentity.From(2, key);

        Assert.Null(identity.Problem());
        Assert.Matches("^[0-9a-f]{64}$", identity.Fingerprint);
        Assert.Equal(identity.Fingerprint, new RegisterIdentity(9, identity.PublicKey).Fingerprint);
        Assert.Matches("^[2-9A-HJ-NP-Z]{4}-[2-9A-HJ-NP-Z]{4}-[2-9A-HJ-NP-Z]{4}$", identity.PairingCode);
        // Normalise accepts the code typed in lower case with spaces for dashes.
        Assert.NotNull(PairingWindow.Normalise(identity.PairingCode.ToLowerInvariant().Replace('-', ' ')));

        // A key text that does not decode to a key, or register number 0, gives a Problem, and the
        // bad key also yields an empty Fingerprint.
        Assert.NotNull(new RegisterIdentity(2, "p256:v1:AAAA").Problem());
        Assert.NotNull(new RegisterIdentity(0, identity.PublicKey).Problem());
        Assert.Equal(string.Empty, new RegisterIdentity(2, "p256:v1:AAAA").Fingerprint);
    }

    [Fact]
    public void An_admins_approval_of_a_register_record_does_not_cover_the_record_changed()
    {
        using var admin = new AdminApprovalSigner("admin-1", "Ada", ECDsa.Create(ECCurve.NamedCurves.nistP256), DateTimeOffset.UnixEpoch);
        using var till = new EphemeralRegisterSigner(4);
        var record = new RegisterRecord(4, [], "Front", null).Admit(till.Identity.PublicKey, "Ada", DateTimeOffset.UnixEpoch);
        var proof = RegisterChangeProof.Admin(admin, record);
        // The admin's public key is wrapped as a register identity numbered 1 so
        // RegisterSignatures.Verify can check the approval.
        var approver = new RegisterIdentity(1, admin.PublicKey);

        Assert.True(RegisterSignatures.Verify(approver, "register-approval", record.SignedContent(), proof.Signature));
        // SignedContent leaves the Proof out, since adding it keeps the signature valid, but
        // covers Name, since a rename breaks it.
        Assert.True(RegisterSignatures.Verify(approver, "register-approval", (record with { Proof = proof }).SignedContent(), proof.Signature));
        Assert.False(RegisterSignatures.Verify(approver, "register-approval", (record with { Name = "Back" }).SignedContent(), proof.Signature));
    }
}
