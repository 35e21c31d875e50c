#nullable enable

namespace Alrefen.Bridge.Core.Generated;

using System.Text.Json;
using System.Text.Json.Serialization;


public sealed record SigningRequestRefuseRequest
{
    [JsonPropertyName("reason")]
    public required SigningRequestRefusalReason Reason { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }
}
