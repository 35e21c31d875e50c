#nullable enable

namespace Alrefen.Bridge.Core.Generated;

using System.Text.Json;
using System.Text.Json.Serialization;


public sealed record SigningRequestSummary
{
    [JsonPropertyName("docType")]
    public string? DocType { get; init; }

    [JsonPropertyName("docNumber")]
    public string? DocNumber { get; init; }

    [JsonPropertyName("buyerName")]
    public string? BuyerName { get; init; }

    [JsonPropertyName("buyerTaxNumber")]
    public string? BuyerTaxNumber { get; init; }

    [JsonPropertyName("grossAmount")]
    public string? GrossAmount { get; init; }

    [JsonPropertyName("currency")]
    public string? Currency { get; init; }

    [JsonPropertyName("euid")]
    public string? Euid { get; init; }

    [JsonPropertyName("decision")]
    public string? Decision { get; init; }

    [JsonPropertyName("supplierName")]
    public string? SupplierName { get; init; }

    [JsonPropertyName("rejectReasonText")]
    public string? RejectReasonText { get; init; }
}
