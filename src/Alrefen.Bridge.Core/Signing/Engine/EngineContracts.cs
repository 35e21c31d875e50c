using Alrefen.Bridge.Core.Generated;

namespace Alrefen.Bridge.Core.Signing.Engine;

public interface ISigningEngine
{
    /// <summary>Verifies, decides and signs one request; a refusal is a result, not an exception.</summary>
    Task<SignResult> Sign(SigningRequest request, CancellationToken ct);
}

/// <summary>
/// Read on every signing request. Production requests always require a known drift, so a null value
/// matters there.
/// </summary>
public interface IServerClockDrift
{
    /// <summary>Local clock minus server clock; null until observed.</summary>
    TimeSpan? CurrentDrift { get; }
}
