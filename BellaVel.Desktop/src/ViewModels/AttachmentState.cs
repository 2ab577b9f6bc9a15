/*
 * The four transfer states an attachment passes through, stored as byte.
 */
namespace BellaVel.Desktop.ViewModels;
public enum AttachmentState : byte { Waiting, Transferring, Complete, Failed }
