/*
 * Marks whether this peer was receiving or sending a file transfer.
 */
namespace BellaVel.Transport.Transfers;

/// <summary>
/// Which side of a transfer this peer took.
/// </summary>
public enum TransferDirection : byte
{
    Incoming = 0,
    Outgoing = 1,
}
