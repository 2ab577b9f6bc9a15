namespace BellaVel.Transport.Roster;

/// <summary>
/// What a single change did to the roster.
///
/// Consumers that keep their own view of the roster use this to update just the affected
/// entry instead of re-reading the whole snapshot on every change.
/// </summary>
public enum RosterChange : byte
{
    /// <summary>The roster was rebuilt wholesale — re-read it.</summary>
    Reset = 0,

    /// <summary>A new peer joined.</summary>
    Added = 1,

    /// <summary>A peer left.</summary>
    Removed = 2,

    /// <summary>An existing peer changed.</summary>
    Updated = 3,
}
