#nullable enable

namespace Alrefen.Bridge.Core.Generated;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;


public sealed record SigningRequestClaimResponse
{
    [JsonPropertyName("id")]
    public required System.Guid Id { get; init; }

    [JsonPropertyName("companyId")]
    public required System.Guid CompanyId { get; init; }

    [JsonPropertyName("environment")]
    public required SigningEnvironment Environment { get; init; }

    [JsonPropertyName("purpose")]
    public required SigningRequestPurpose Purpose { get; init; }

    [JsonPropertyName("class")]
    public required SigningRequestClass Class { get; init; }

    [JsonPropertyName("certificateSerial")]
    public required string CertificateSerial { get; init; }

    [JsonPropertyName("signingInput")]
    public required string SigningInput { get; init; }

    [JsonPropertyName("payload")]
    public required string Payload { get; init; }

    [JsonPropertyName("summary")]
    public required SigningRequestSummary Summary { get; init; }

    [JsonPropertyName("requestTimestamp")]
    public required string RequestTimestamp { get; init; }

    [JsonPropertyName("expiresAt")]
    public required System.DateTimeOffset ExpiresAt { get; init; }
}
