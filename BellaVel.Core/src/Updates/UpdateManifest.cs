/*
 * The release feed of one channel, as signed by the publisher: the channel it is for, when it was
 * issued and until when it may be trusted, and one release entry per product. Each entry names the
 * installer's address, its exact size and its SHA-256 in hex, which the download must match.
 */
namespace BellaVel.Core.Updates;

public sealed record UpdateManifest(
    string Channel,
    DateTimeOffset IssuedUtc,
    DateTimeOffset ExpiresUtc,
    IReadOnlyList<UpdateRelease> Releases);

/// <summary>
/// Product is "desktop" or "server". A server bundle also carries the Manager's version and the
/// oldest Desktop version that can still connect to it.
/// </summary>
public sealed record UpdateRelease(
    string Product,
    string Version,
    string ManagerVersion,
    string MinimumDesktopVersion,
    string Notes,
    string InstallerUrl,
    long Bytes,
    string Sha256);
