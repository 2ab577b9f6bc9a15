/*
 * Keeps a locked map of other clients keyed by id and updates it from roster signals. Full
 * snapshots replace the map, join and presence signals add or overwrite entries, and leave signals
 * remove them; a presence signal for a client not yet held is reported as Added. SelfId must be
 * set before entries arrive, because entries for this client are filtered out only as they are
 * applied. Each change raises Changed after the lock has been released.
 */
using BellaVel.Core.Messages;
using BellaVel.Core.Protocol;

namespace BellaVel.Transport.Roster;

/// <summary>
/// Entry is null for a reset, which replaces the whole roster at once.
/// </summary>
public sealed class RosterChangedEventArgs : EventArgs {
    public RosterChangedEventArgs(RosterChange change, RosterEntry? entry) {
        Change = change;
        Entry = entry;
    }

    public RosterChange Change { get; }
    public RosterEntry? Entry { get; }
}

/// <summary>Maintains the set of clients visible to this session.</summary>
public sealed class RosterTracker
{
    private readonly Dictionary<Guid, RosterEntry> _entries = [];
    private readonly Lock _gate = new();

    public Guid SelfId { get; set; }

    public event EventHandler<RosterChangedEventArgs>? Changed;

    public IReadOnlyList<RosterEntry> Entries
    {
        get
        {
            // Returns a sorted copy, ordered by display name ignoring case in the current culture,
            // so callers can enumerate it without holding the lock.
            using (_gate.EnterScope())
                return _entries.Values.OrderBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }

    public int Count
    {
        get
        {
            using (_gate.EnterScope())
                return _entries.Count;
        }
    }

    public RosterEntry? Find(Guid clientId)
    {
        using (_gate.EnterScope())
            return _entries.GetValueOrDefault(clientId);
    }

    public void Reset(IEnumerable<RosterEntry> entries)
    {
        using (_gate.EnterScope())
        {
            _entries.Clear();
            // Changing SelfId later does not drop an entry already stored for that id.
            foreach (RosterEntry entry in entries.Where(e => e.ClientId != SelfId))
                _entries[entry.ClientId] = entry;
        }
        Changed?.Invoke(this, new RosterChangedEventArgs(RosterChange.Reset, null));
    }

    /// <summary>Applies roster-related signals; returns <c>false</c> for anything else.</summary>
    public bool Apply(SignalEnvelope envelope)
    {
        switch (envelope.Kind)
        {
            case PayloadKind.RosterSnapshot:
                Reset(envelope.Unpack<RosterSnapshot>().Entries);
                return true;

            case PayloadKind.PeerJoined:
                // A join for an already-known client overwrites its entry but is still reported as
                // Added.
                Upsert(envelope.Unpack<PeerJoined>().Entry, RosterChange.Added);
                return true;

            case PayloadKind.PeerLeft:
                Remove(envelope.Unpack<PeerLeft>().ClientId);
                return true;

            case PayloadKind.PresenceUpdate:
                ApplyPresence(envelope.Unpack<PresenceUpdate>());
                return true;
        }
        // Any other kind is left for the caller to handle.
        return false;
    }

    private void Upsert(RosterEntry entry, RosterChange change)
    {
        if (entry.ClientId == SelfId)
            return;
        using (_gate.EnterScope())
            _entries[entry.ClientId] = entry;
        Changed?.Invoke(this, new RosterChangedEventArgs(change, entry));
    }

    private void Remove(Guid clientId)
    {
        RosterEntry? removed;
        using (_gate.EnterScope())
        {
            // Unknown ids raise no event.
            if (!_entries.Remove(clientId, out removed))
                return;
        }
        Changed?.Invoke(this, new RosterChangedEventArgs(RosterChange.Removed, removed));
    }

    private void ApplyPresence(PresenceUpdate update)
    {
        if (update.ClientId == SelfId)
            return;
        RosterEntry changed;
        bool added = false;
        using (_gate.EnterScope())
        {
            // A presence update for a client not yet seen creates an entry that holds only the
            // fields the update carries, and is reported as Added.
            if (!_entries.TryGetValue(update.ClientId, out RosterEntry? existing))
            {
                existing = new RosterEntry { ClientId = update.ClientId };
                added = true;
            }
            // A null name or color keeps the stored value, while status and its timestamp always
            // come from the update; the other fields are copied from the existing entry.
            changed = new RosterEntry
            {
                ClientId = update.ClientId,
                DisplayName = update.DisplayName ?? existing.DisplayName,
                Color = update.Color ?? existing.Color,
                Status = update.Status,
                Kind = existing.Kind,
                ClientVersion = existing.ClientVersion,
                StatusChangedUtcTicks = update.StatusChangedUtcTicks,
                RemoteAddress = existing.RemoteAddress,
                ChannelIds = existing.ChannelIds
            };
            _entries[update.ClientId] = changed;
        }
        Changed?.Invoke(this, new RosterChangedEventArgs(added ? RosterChange.Added : RosterChange.Updated, changed));
    }
}
