/*
 * A JSON-serializable pair of a DeepL API key and its key type, both optional, with explicit
 * property names.
 */
using System.Text.Json.Serialization;
using PelreNix.Core;

namespace PelreNix.App;

internal sealed record StoredDeepLApiCredential(
    [property: JsonPropertyName("apiKey")] string? ApiKey,
    [property: JsonPropertyName("keyType")]
    [property: JsonConverter(typeof(JsonStringEnumConverter<DeepLApiKeyType>))]
    DeepLApiKeyType? KeyType);
