/*
 * Tells incoming, outgoing and system messages apart, with int as the underlying type.
 */
namespace BellaVel.Desktop.ViewModels;
public enum MessageKind { Incoming, Outgoing, System }
