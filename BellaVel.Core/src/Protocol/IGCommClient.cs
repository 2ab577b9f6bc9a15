/*
 * Client callback that takes one SignalEnvelope and returns a Task.
 */
namespace BellaVel.Core.Protocol;

public interface IGCommClient
{
    Task Receive(SignalEnvelope envelope);
}
