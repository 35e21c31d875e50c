namespace Alrefen.Bridge.Core.Connection;

/// <summary>
/// Exponential backoff with jitter for reconnections.
/// Covers: one WebSocket per agent, reconnect with jitter (see ADR 2026-09-agent-desktop-architecture-phase0.md).
/// </summary>
public sealed class BackoffPolicy
{
    private readonly TimeSpan _initial;
    private readonly TimeSpan _max;
    private readonly Random _random;

    public BackoffPolicy(TimeSpan? initial = null, TimeSpan? max = null, Random? random = null)
    {
        _initial = initial ?? TimeSpan.FromSeconds(1);
        _max = max ?? TimeSpan.FromSeconds(60);
        _random = random ?? Random.Shared;
    }

    /// <summary>Delay before the attempt N (0-based): min(initial * 2^attempt, max) * random in [0.5; 1).</summary>
    public TimeSpan NextDelay(int attempt)
    {
        if (attempt < 0) throw new ArgumentOutOfRangeException(nameof(attempt));

        // Past the cap Math.Pow may reach infinity; Math.Min still yields the max. Example with
        // the defaults: attempt 3 gives 8000 ms, which jitter turns into 4–8 s, and attempt 6
        // gives 64000 ms, capped at 60000, so 30–60 s.
        var exponential = _initial.TotalMilliseconds * Math.Pow(2, attempt);
        var capped = Math.Min(exponential, _max.TotalMilliseconds);
        var jitter = 0.5 + _random.NextDouble() * 0.5; // [0.5; 1)

        return TimeSpan.FromMilliseconds(capped * jitter);
    }
}
