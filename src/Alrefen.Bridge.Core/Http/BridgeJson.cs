using System.Text.Json;

namespace Alrefen.Bridge.Core.Http;

/// <summary>The serializer options every API body and local JSON store shares.</summary>
public static class BridgeJson
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so all bodies and stores
    /// share one wire shape.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
