namespace Alrefen.Bridge.Core.Policy;

using System;
using System.Text.Json.Serialization;

/// <summary>
/// One line of the record of a write the bridge signed without the Accountant.
/// It holds no content hash, so it cannot show that the Accountant "approved"
/// content they never saw.
/// </summary>
public sealed record AutoSignLogEntry(
    [property: JsonPropertyName("at")] DateTimeOffset At,
    [property: JsonPropertyName("requestId")] Guid RequestId,
    [property: JsonPropertyName("purpose")] string Purpose,
    [property: JsonPropertyName("documentNumber")] string DocumentNumber,
    [property: JsonPropertyName("euid")] string? Euid = null,
    [property: JsonPropertyName("decision")] string? Decision = null,
    [property: JsonPropertyName("totals")] string? Totals = null);
