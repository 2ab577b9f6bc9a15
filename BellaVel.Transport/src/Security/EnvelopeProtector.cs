/*
 * Guards end-to-end payload kinds in one of two modes: with a key derived from a shared
 * passphrase, or per authorized channel once ConfigureChannels has installed the channel grants
 * and the visible peers' channel memberships. Protect encrypts outgoing payloads with route fields
 * bound as associated data, and TryUnprotect decrypts and checks them on receipt. Both run under
 * one lock that also guards the peer and channel tables. In channel mode nothing flows until
 * ConfigureChannels runs. SuspendChannels halts traffic, and UpdatePeer and RemovePeer keep peer
 * memberships in step.
 */
using BellaVel.Core.Management;
using BellaVel.Core.Protocol;
using BellaVel.Core.Security;

namespace BellaVel.Transport.Security;

/// <summary>Encrypts private payloads before routing and authenticates them,
/// with their route fields, after receipt.</summary>
public sealed class EnvelopeProtector {
    /// <summary>
    /// Length of the passphrase-mode bound data: a 16-byte sender Guid, then the payload kind as a
    /// 2-byte little-endian value. BindChannel also uses it as the offset where its extra fields
    /// start.
    /// </summary>
    private const int BoundBytes = 16 + 2;
    private readonly byte[] _key;
    private readonly Lock _channelGate = new();
    /// <summary>
    /// Replaced as a whole on each reconfiguration, so it is not readonly; the keys it holds are
    /// owned copies that are zeroed when replaced.
    /// </summary>
    private Dictionary<Guid, ChannelGrant> _channels = [];
    /// <summary>
    /// Maps each visible peer to the channels it shares with this client, always already
    /// intersected with the current grants.
    /// </summary>
    private readonly Dictionary<Guid, Guid[]> _peers = [];
    private Guid _self;
    /// <summary>
    /// _channelMode is never cleared once set; _active gates channel traffic and is dropped by
    /// SuspendChannels.
    /// </summary>
    private bool _channelMode;
    private bool _active;

    public EnvelopeProtector(string? passphrase, bool requireChannels = false) {
        // In channel mode no passphrase key is derived, and the passphrase paths below are never
        // reached.
        _key = requireChannels ? [] : SharedSecret.DeriveMessageKey(passphrase);
        _channelMode = requireChannels;
    }

    public void ConfigureChannels(Guid self, IEnumerable<ChannelGrant> channels, IEnumerable<RosterEntry> peers) {
        ChannelGrant[] authorized = [.. channels];
        // Rejects the whole set unless there are 1 to 32 grants, each with a non-empty id, a
        // 32-byte key and a revision of at least 1, and no id repeats; nothing changes when it
        // throws.
        if (self == Guid.Empty || authorized.Length is < 1 or > ChannelRules.MaximumChannels ||
            authorized.Any(c => c.Id == Guid.Empty || c.Key.Length != 32 || c.Revision < 1) ||
            authorized.Select(c => c.Id).Distinct().Count() != authorized.Length) {
            throw new InvalidOperationException("The server returned invalid channel credentials.");
        }
        using (_channelGate.EnterScope()) {
            // Old keys are wiped before the table is replaced; the copies made below mean the
            // caller's key arrays are neither shared nor wiped.
            foreach (ChannelGrant old in _channels.Values) {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(old.Key);
            }
            _self = self;
            _channelMode = true;
            _channels = authorized.ToDictionary(c => c.Id, c => new ChannelGrant {
                Id = c.Id,
                Name = c.Name,
                Color = c.Color,
                Revision = c.Revision,
                Key = c.Key.ToArray()
            });
            _peers.Clear();
            // A peer listing channels c1 and c3 when only c1 is granted is stored as [c1].
            foreach (RosterEntry peer in peers) _peers[peer.ClientId] = peer.ChannelIds.Intersect(_channels.Keys).ToArray();
            _active = true;
        }
    }

    /// <summary>Stops channel traffic until the channels are configured again.</summary>
    public void SuspendChannels() {
        using (_channelGate.EnterScope()) {
            _active = false;
        }
    }

    public void UpdatePeer(RosterEntry peer) {
        using (_channelGate.EnterScope()) {
            _peers[peer.ClientId] = peer.ChannelIds.Intersect(_channels.Keys).ToArray();
        }
    }

    public void RemovePeer(Guid peer) {
        using (_channelGate.EnterScope()) {
            _peers.Remove(peer);
        }
    }

    public Guid[] VisiblePeerIds {
        get { using (_channelGate.EnterScope()) return [.. _peers.Keys]; }
    }

    public ChannelInfo[] ChannelsFor(Guid peer) {
        using (_channelGate.EnterScope()) {
            // Unknown peers give an empty result; ordering by channel id makes ChannelFor pick the
            // lowest shared id.
            return _peers.GetValueOrDefault(peer, [])
                .Where(_channels.ContainsKey).Select(id => new ChannelInfo {
                    Id = id,
                    Name = _channels[id].Name,
                    Color = _channels[id].Color
                }).OrderBy(c => c.Id).ToArray();
        }
    }

    public bool SpansChannels(IEnumerable<Guid> peers) {
        using (_channelGate.EnterScope()) {
            Guid[] exact = [.. peers.Distinct()];
            // Intersects the peers' channel lists, starting from all granted channels. For A in
            // {c1,c2} and B in {c2} the intersection {c2} is non-empty, so the result is false; A
            // in {c1} and B in {c2} gives true. One distinct peer always gives false.
            return exact.Length > 1 && !exact
                .Select(id => _peers.GetValueOrDefault(id, [])).Aggregate((IEnumerable<Guid>)_channels.Keys, Enumerable.Intersect).Any();
        }
    }

    public Guid ChannelFor(Guid peer) => ChannelsFor(peer).FirstOrDefault()?.Id ?? throw new InvalidOperationException("This device does not share an authorized channel.");

    public Guid SharedChannelFor(IEnumerable<Guid> peers) {
        using (_channelGate.EnterScope()) {
            Guid[] exact = [.. peers.Distinct()];
            if (exact.Length == 0) return Guid.Empty;
            IEnumerable<Guid> shared = exact.Select(id => _peers.GetValueOrDefault(id, []))
                .Aggregate((IEnumerable<Guid>)_channels.Keys, Enumerable.Intersect);
            // Lowest common channel id, or Guid.Empty when the peers share none.
            return shared.OrderBy(x => x).FirstOrDefault();
        }
    }

    public void Protect(SignalEnvelope envelope) {
        if (!PayloadPolicy.IsEndToEnd(envelope.Kind)) return;
        using (_channelGate.EnterScope()) {
        if (_channelMode) {
            // Only a single-recipient send from this client while channels are active is encrypted
            // per channel.
            if (!_active || envelope.From != _self || envelope.To.Length != 1) {
                throw new InvalidOperationException("Reconnect before sending to an authorized channel.");
            }
            // An unset ChannelId picks the recipient's lowest shared channel; ChannelFor re-enters
            // the gate, which System.Threading.Lock allows on the same thread.
            Guid selected = envelope.ChannelId == Guid.Empty ? ChannelFor(envelope.To[0]) : envelope.ChannelId;
            if (!_channels.TryGetValue(selected, out ChannelGrant? grant) ||
                !_peers.GetValueOrDefault(envelope.To[0], []).Contains(selected)) {
                throw new InvalidOperationException("This device does not share the selected channel.");
            }
            if (envelope.Protection != MessageProtection.None) {
                // An already-protected envelope passes through only if it was sealed under the
                // current revision, so resending the same envelope is a no-op; a revision change
                // makes the caller resend.
                if (envelope.Protection == MessageProtection.AesGcm && envelope.ChannelRevision == grant.Revision) return;
                throw new InvalidOperationException("Channel access changed. Resend this message.");
            }
            // Channel id and revision are set before BindChannel so the bound data covers the
            // values the receiver checks.
            envelope.ChannelId = selected;
            envelope.ChannelRevision = grant.Revision;
            envelope.Payload = MessageCipher.Protect(grant.Key, envelope.Payload, BindChannel(envelope));
        } else {
            // In passphrase mode a payload already marked as protected is left alone rather than
            // encrypted twice.
            if (envelope.Protection != MessageProtection.None) return;
            envelope.Payload = MessageCipher.Protect(_key, envelope.Payload, Bind(envelope));
        }
        envelope.Protection = MessageProtection.AesGcm;
        }
    }

    public bool TryUnprotect(SignalEnvelope envelope) {
        using (_channelGate.EnterScope()) {
        // In channel mode, kinds that are not end-to-end must arrive as plaintext; a payload that
        // looks encrypted is rejected.
        if (_channelMode && !PayloadPolicy.IsEndToEnd(envelope.Kind)) {
            return envelope.Protection == MessageProtection.None && !MessageCipher.IsProtected(envelope.Payload);
        }
        if (_channelMode && PayloadPolicy.IsEndToEnd(envelope.Kind)) {
            // Every check must pass: active channels, a supported version, a single recipient
            // equal to this client, a granted channel at the same revision that the sender is
            // known to share, and decryption against the rebuilt bound fields.
            if (!_active ||
                !ProtocolVersion.IsSupported(envelope.Version) ||
                envelope.Protection != MessageProtection.AesGcm || envelope.To.Length != 1 ||
                envelope.To[0] != _self ||
                !_channels.TryGetValue(envelope.ChannelId, out ChannelGrant? grant) ||
                grant.Revision != envelope.ChannelRevision ||
                !_peers.GetValueOrDefault(envelope.From, []).Contains(grant.Id) ||
                !MessageCipher.TryUnprotect(grant.Key, envelope.Payload, BindChannel(envelope), out byte[] channelPlain)) {
                return false;
            }
            envelope.Payload = channelPlain;
            envelope.Protection = MessageProtection.None;
            return true;
        }
        // In passphrase mode an unencrypted payload is accepted only when it is not marked as
        // protected.
        if (!MessageCipher.IsProtected(envelope.Payload)) {
            return envelope.Protection == MessageProtection.None;
        }
        if (!MessageCipher.TryUnprotect(_key, envelope.Payload, Bind(envelope), out byte[] plain)) return false;
        envelope.Payload = plain;
        envelope.Protection = MessageProtection.None;
        return true;
        }
    }

    private static byte[] Bind(SignalEnvelope envelope) {
        byte[] data = new byte[BoundBytes];
        envelope.From.TryWriteBytes(data);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(16), (ushort)envelope.Kind);
        return data;
    }

    private static byte[] BindChannel(SignalEnvelope envelope) {
        // 84 bytes: sender Guid and kind (0-17), channel id (18-33), revision (34-41), recipient
        // (42-57), message id (58-73), sent ticks (74-81) and version (82-83), with integers
        // little-endian.
        const int HeaderBytes = BoundBytes + 16 + 8 + 16 + 16 + 8 + 2;
        byte[] data = new byte[HeaderBytes];
        envelope.From.TryWriteBytes(data);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(16), (ushort)envelope.Kind);
        envelope.ChannelId.TryWriteBytes(data.AsSpan(BoundBytes));
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(BoundBytes + 16), envelope.ChannelRevision);
        envelope.To[0].TryWriteBytes(data.AsSpan(BoundBytes + 24));
        envelope.MessageId.TryWriteBytes(data.AsSpan(BoundBytes + 40));
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(BoundBytes + 56), envelope.SentUtcTicks);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(HeaderBytes - 2), envelope.Version);
        return data;
    }
}
