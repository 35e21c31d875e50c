namespace Alrefen.Bridge.Core.Policy;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Decorator that reports the last known value of the gating flag as a side
/// effect of asking - the popup reads this for its blocked banner. Observation
/// only: the returned answer and every failure propagation are the inner
/// source's exactly, and a broken observer can never change the decision or
/// mask an error.
/// </summary>
public sealed class ObservedServerPolicy : IServerPolicySource
{
    private readonly IServerPolicySource _inner;
    private readonly Action<bool?> _observed;
    private readonly Action<bool?>? _observedDecisions;

    public ObservedServerPolicy(
        IServerPolicySource inner, Action<bool?> observed,
        Action<bool?>? observedDecisions = null)
    {
        _inner = inner;
        _observed = observed;
        _observedDecisions = observedDecisions;
    }

    public Task<bool> IsUnattendedWriteAllowedAsync(CancellationToken ct)
        => AskAsync(_inner.IsUnattendedWriteAllowedAsync, _observed, ct);

    /// <summary>
    /// When no decisions hook was given, Notify does nothing and the inner answer passes through
    /// unobserved.
    /// </summary>
    public Task<bool> IsUnattendedDecisionsAllowedAsync(CancellationToken ct)
        => AskAsync(_inner.IsUnattendedDecisionsAllowedAsync, _observedDecisions, ct);

    private static async Task<bool> AskAsync(
        Func<CancellationToken, Task<bool>> ask, Action<bool?>? report,
        CancellationToken ct)
    {
        bool value;
        try
        {
            // After ConfigureAwait(false), the report hook may run on a pool thread, so a UI-bound
            // hook must marshal itself.
            value = await ask(ct).ConfigureAwait(false);
        }
        catch
        {
            // Nothing was learned about the flag; a prior cached state would
            // display as current, so the source is reported unknown and the
            // failure goes on to the caller.
            Notify(report, null);
            // A bare rethrow keeps the inner source's original exception and stack trace.
            throw;
        }

        Notify(report, value);
        return value;
    }

    // Isolation here keeps a faulty report hook from masking either path.
    private static void Notify(Action<bool?>? report, bool? value)
    {
        try
        {
            // Any exception from the hook is swallowed here, so the caller still gets the value or
            // the original failure.
            report?.Invoke(value);
        }
        catch
        {
        }
    }
}
