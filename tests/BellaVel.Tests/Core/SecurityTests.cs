/*
 * Core's security rules: payload protection, device proofs and the passphrase handshake proof.
 */
using System.Security.Cryptography;
using BellaVel.Core.Messages;
using BellaVel.Core.Protocol;
using BellaVel.Core.Security;

namespace BellaVel.Tests.Core;

public class SecurityTests
{
    [Fact]
    public void ProtectedEnvelopeRoundTripsAndTamperingIsRefused()
    {
        // The 32 random bytes are the cipher key, and bound is extra data that has to match
        // exactly when the payload is unprotected.
        byte[] key = RandomNumberGenerator.GetBytes(32), bound = [1, 2, 3];
        var envelope = SignalEnvelope.Create(Guid.NewGuid(), new ChatMessage { Text = "hello" }, [Guid.NewGuid()]);
        // IsProtected tells sealed bytes from plain ones; a freshly created envelope's payload
        // counts as plain.
        Assert.False(MessageCipher.IsProtected(envelope.Payload));

        byte[] sealedPayload = MessageCipher.Protect(key, envelope.Payload, bound);
        Assert.True(MessageCipher.IsProtected(sealedPayload));
        // The unsealed bytes go back into the envelope, so Unpack reads the original ChatMessage.
        Assert.True(MessageCipher.TryUnprotect(key, sealedPayload, bound, out byte[] plain));
        envelope.Payload = plain;
        Assert.Equal("hello", envelope.Unpack<ChatMessage>().Text);

        // Changing one byte of the bound data alone is enough for TryUnprotect to refuse the
        // payload.
        Assert.False(MessageCipher.TryUnprotect(key, sealedPayload, [1, 2, 4], out _));
        // Flipping the lowest bit of the last sealed byte must also fail, because TryUnprotect
        // returns false instead of throwing.
        sealedPayload[^1] ^= 1;
        Assert.False(MessageCipher.TryUnprotect(key, sealedPayload, bound, out _));
    }

    [Fact]
    public void DeviceProofVerifiesOnlyForItsOwnNonce()
    {
        using var device = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] publicKey = device.ExportSubjectPublicKeyInfo();
        Guid server = Guid.NewGuid(), id = Guid.NewGuid();
        byte[] nonce = SharedSecret.CreateNonce();
        // The device signs a challenge built with "AB:CD"; the next line checks it against "abcd".
        byte[] signature = device.SignData(DeviceProof.Challenge(server, id, nonce, "AB:CD"), HashAlgorithmName.SHA256);

        // The check passes, so Challenge ignores case and colons in the fingerprint.
        Assert.True(DeviceProof.Verify(publicKey, signature, DeviceProof.Challenge(server, id, nonce, "abcd")));
        Assert.False(DeviceProof.Verify(publicKey, signature, DeviceProof.Challenge(server, id, SharedSecret.CreateNonce(), "AB:CD")));
        // A malformed public key makes Verify return false rather than throw.
        Assert.False(DeviceProof.Verify([1, 2, 3], signature, DeviceProof.Challenge(server, id, nonce, "AB:CD")));
    }

    [Fact]
    public void HandshakeProofNeedsThePassphraseAndTheFingerprint()
    {
        byte[] nonce = SharedSecret.CreateNonce();
        byte[] proof = SharedSecret.ComputeProof(SharedSecret.DeriveKey("correct horse"), nonce, "AA:BB");

        // "aabb" matches the "AA:BB" that the proof was made with, so fingerprints are compared
        // without regard to case or colons.
        Assert.True(SharedSecret.VerifyProof(SharedSecret.DeriveKey("correct horse"), nonce, "aabb", proof));
        Assert.False(SharedSecret.VerifyProof(SharedSecret.DeriveKey("wrong horse"), nonce, "AA:BB", proof));
        Assert.False(SharedSecret.VerifyProof(SharedSecret.DeriveKey("correct horse"), nonce, "AA:BC", proof));
    }

    [Fact]
    public void UndefinedWireEnumIsRejected()
    {
        var envelope = SignalEnvelope.Create(Guid.NewGuid(), new Goodbye(), []);
        // 999 is cast in without being a defined PayloadKind; TryDeserialize refuses it, and a
        // defined value round-trips.
        envelope.Kind = (PayloadKind)999;
        Assert.False(BellaVelSerializer.TryDeserialize<SignalEnvelope>(BellaVelSerializer.Serialize(envelope), out _));
        envelope.Kind = PayloadKind.Goodbye;
        Assert.True(BellaVelSerializer.TryDeserialize<SignalEnvelope>(BellaVelSerializer.Serialize(envelope), out var back));
        Assert.Equal(PayloadKind.Goodbye, back!.Kind);
    }
}
