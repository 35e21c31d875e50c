using System.Globalization;
using Alrefen.Bridge.Core.Signing.Engine;

namespace Alrefen.Bridge.Core.Connection;

/// <summary>
/// Server clock drift estimate (out of band): it uses the Date response header that the LP-poll and the WebSocket
/// upgrade actually return (RFC 7231 IMF-fixdate, the reproducible formatting is "r"), no NTP. The value is observational
/// only: the policies of the processing layer are NOT changed depending on it. Thread-safe: the long-poll loop and the
/// WebSocket upgrade write in parallel, the writer is `Interlocked`.
/// </summary>
public sealed class ServerClockDrift : IServerClockDrift
{
    /// <summary>
    /// Ticks of local UTC minus server UTC. Interlocked.Read is used on it so a 64-bit value is
    /// never read torn on a 32-bit process.
    /// </summary>
    private long _driftTicks;
    /// <summary>
    /// 0 until the first observation, then always 1. It is written after the ticks, so a reader
    /// that sees 1 also sees a stored drift.
    /// </summary>
    private int _known;
    private readonly TimeProvider _time;

    public ServerClockDrift(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    /// <summary>
    /// Estimate of the drift "local clock − server clock" (Date in UTC); null = no observation yet.
    /// </summary>
    public TimeSpan? CurrentDrift =>
        Volatile.Read(ref _known) == 0 ? null : TimeSpan.FromTicks(Interlocked.Read(ref _driftTicks));

    /// <summary>A concrete observation of the server date (possibly a non-UTC <see cref="DateTimeOffset"/>).</summary>
    public void Observe(DateTimeOffset serverDate)
    {
        // For example, local 12:00:05 UTC against a server at 12:00:00 gives +5 s. A positive
        // value means the local clock is ahead. The last observation wins; nothing is averaged.
        var drift = _time.GetUtcNow() - serverDate.ToUniversalTime();
        Interlocked.Exchange(ref _driftTicks, drift.Ticks);
        Volatile.Write(ref _known, 1);
    }

    /// <summary>HTTP Date header string ("Thu, 01 Jan 1970 00:00:00 GMT"). Missing/unparse is not an observation, the estimate is not removed.</summary>
    public void ObserveHeader(string? dateHeader)
    {
        // A parse failure returns without touching the fields, so the previous estimate stays.
        if (dateHeader is not null
            && DateTimeOffset.TryParseExact(
                dateHeader.Trim(), "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var serverDate))
        {
            Observe(serverDate);
        }
    }
}
