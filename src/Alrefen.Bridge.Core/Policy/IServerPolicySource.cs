namespace Alrefen.Bridge.Core.Policy;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Source of the server's unattended-write flag (refuse-write gating key).
/// </summary>
public interface IServerPolicySource
{
    /// <summary>
    /// This has no default body, so every source must answer for writes, unlike the decisions flag
    /// below.
    /// </summary>
    Task<bool> IsUnattendedWriteAllowedAsync(CancellationToken ct);

    /// <summary>
    /// The unattended-decision flag. Sources that predate the flag inherit a
    /// closed default: unattended decisions are not allowed.
    /// </summary>
    Task<bool> IsUnattendedDecisionsAllowedAsync(CancellationToken ct)
        => Task.FromResult(false);
}
