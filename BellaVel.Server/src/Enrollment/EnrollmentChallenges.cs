/*
 * Issues and redeems one-time enrollment challenges held in memory. Create stores a random 32-byte
 * nonce under a fresh id for two minutes, and Consume removes the entry and returns the nonce only
 * while it is unexpired. One lock covers both, so pruning, counting and removal never interleave.
 */
using System.Security.Cryptography;
using BellaVel.Core.Enrollment;
using BellaVel.Core.Protocol;
using System.Threading;

namespace BellaVel.Server.Enrollment;

public sealed class EnrollmentChallenges
{
    private readonly Lock gate = new();
    private readonly Dictionary<Guid, (byte[] Nonce, DateTimeOffset ExpiresUtc)> challenges = new();

    public EnrollmentChallenge Create(Guid serverId, string fingerprint, EnrollmentMode mode)
    {
        using var _ = gate.EnterScope();
        var now = DateTimeOffset.UtcNow;
        foreach (var id in challenges.Where(x => x.Value.ExpiresUtc < now).Select(x => x.Key).ToArray()) challenges.Remove(id);
        // Expired entries are pruned first, so the cap of 1,024 counts only live challenges.
        if (challenges.Count >= 1_024) throw new InvalidOperationException("Enrollment is busy. Please try again shortly.");
        var challenge = new EnrollmentChallenge
        {
            ChallengeId = Guid.NewGuid(),
            ServerId = serverId,
            Nonce = RandomNumberGenerator.GetBytes(Limits.AuthNonceBytes),
            Fingerprint = fingerprint,
            Mode = mode
        };
        challenges.Add(challenge.ChallengeId, (challenge.Nonce, now.AddMinutes(2)));
        return challenge;
    }

    public byte[]? Consume(Guid id)
    {
        using var _ = gate.EnterScope();
        // The entry is removed even when expired, so each id can be redeemed at most once.
        return challenges.Remove(id, out var challenge) && challenge.ExpiresUtc > DateTimeOffset.UtcNow ? challenge.Nonce : null;
    }
}
