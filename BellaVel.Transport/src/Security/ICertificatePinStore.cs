namespace BellaVel.Transport.Security;

/// <summary>
/// Remembers the TLS certificate fingerprint pinned for each conversation server.
/// </summary>
public interface ICertificatePinStore
{
    /// <summary>The fingerprint pinned for <paramref name="serverKey"/>, or <c>null</c> if that server has never been seen.</summary>
    string? GetPin(string serverKey);

    /// <summary>Pins <paramref name="fingerprint"/> for <paramref name="serverKey"/>, replacing any previous pin.</summary>
    void SavePin(string serverKey, string fingerprint);
}
