namespace Alrefen.Bridge.Core.Policy;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>
/// The payload as raw text plus a JSON view for the policy decision, with the
/// request timestamp pulled out alongside.
/// </summary>
public sealed record ParsedPayload(
    string Raw,
    JsonElement Root,
    string? RequestTimestamp)
{
    /// <summary>
    /// Top-level key names, for policy code that enumerates rather than probes
    /// each known field by name.
    /// </summary>
    public IEnumerable<string> TopLevelKeys =>
        Root.EnumerateObject().Select(p => p.Name);
}
