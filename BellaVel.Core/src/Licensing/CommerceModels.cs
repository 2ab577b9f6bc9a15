/*
 * Immutable seat-purchase records whose values are fixed at construction through init-only or
 * positional properties and compared by value.
 */
namespace BellaVel.Core.Licensing;

/// <summary>
/// An object initializer that omits them keeps Product "BellaVel", SchemaVersion 1 and Purpose
/// "purchase"; unset Guid and timestamp properties stay at their default values.
/// </summary>
public sealed record CommerceClaims
{
    public string Product { get; init; } = "BellaVel";

    public int SchemaVersion { get; init; } = 1;

    public Guid RequestId { get; init; }

    public Guid ServerId { get; init; }

    public string Purpose { get; init; } = "purchase";

    public int AdditionalSeats { get; init; }

    public bool TestMode { get; init; }

    public DateTimeOffset IssuedUtc { get; init; }

    public long CurrentRevision { get; init; }

    public string ExistingLicense { get; init; } = "";
}

public sealed record CommerceProof(
    string Certificate,
    string Payload,
    string Signature);

public sealed record VerifiedCommerceProof(
    CommerceClaims Claims,
    string Fingerprint);

public sealed record SeatPack(
    int Seats,
    long Amount);

/// <summary>
/// Packs is an array, so record equality compares the array reference, not the packs it holds.
/// </summary>
public sealed record CommerceCatalog(
    string Version,
    string Currency,
    SeatPack[] Packs,
    long SingleSeatAmount,
    int MaximumAdditionalSeats,
    bool TestMode,
    bool PurchasingAvailable);

/// <summary>
/// NewTotal is stored as given, not computed from CurrentSeats and AdditionalSeats.
/// </summary>
public sealed record CommerceQuote(
    int CurrentSeats,
    int AdditionalSeats,
    int NewTotal,
    long Amount,
    string Currency,
    string CatalogVersion,
    bool TestMode);
