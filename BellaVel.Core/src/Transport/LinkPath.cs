/*
 * Describes the network path a direct peer link settled on: the two ends of the nominated
 * candidate pair and the protocol between them, for the peer's hover card.
 */
namespace BellaVel.Core.Transport;

/// <summary>One end of a candidate pair, for example "host 192.168.1.20:50123".</summary>
public sealed record IceEndpoint(IceCandidateKind Kind, string Address, int Port)
{
    public override string ToString()
    {
        string kind = Kind switch
        {
            IceCandidateKind.Host => "host",
            IceCandidateKind.ServerReflexive => "server reflexive",
            IceCandidateKind.PeerReflexive => "peer reflexive",
            IceCandidateKind.Relay => "relay",
            _ => "unknown",
        };
        // IPv6 addresses are bracketed so the port stays readable.
        string address = Address.Contains(':') ? $"[{Address}]" : Address;
        return $"{kind} {address}:{Port}";
    }
}

/// <summary>The local and remote ends of a direct link and its protocol, such as "udp".</summary>
public sealed record LinkPath(IceEndpoint Local, IceEndpoint Remote, string Protocol)
{
    /// <summary>A relay at either end wins, then any reflexive end; two host ends are the local network.</summary>
    public LinkRoute Route =>
        Local.Kind == IceCandidateKind.Relay || Remote.Kind == IceCandidateKind.Relay ? LinkRoute.TurnRelay
        : Local.Kind is IceCandidateKind.ServerReflexive or IceCandidateKind.PeerReflexive ||
          Remote.Kind is IceCandidateKind.ServerReflexive or IceCandidateKind.PeerReflexive ? LinkRoute.NatTraversal
        : Local.Kind == IceCandidateKind.Host && Remote.Kind == IceCandidateKind.Host ? LinkRoute.LocalNetwork
        : LinkRoute.Unknown;

    public string RouteDescription => Route switch
    {
        LinkRoute.LocalNetwork => "Local network",
        LinkRoute.NatTraversal => "Across a router (NAT traversal)",
        LinkRoute.TurnRelay => "Through a TURN relay",
        _ => "Unknown route",
    };
}
