/*
 * Posts English text as JSON to a caller-supplied endpoint and asks for Turkish. It returns the
 * trimmed "translatedText" string from the reply. The caller's HttpClient, endpoint and optional
 * key serve every call.
 */
using System.Net.Http.Json;

namespace PelreNix.Core;

public sealed class LibreTranslateEngine(HttpClient http, string endpoint, string? apiKey = null) : ITranslationEngine
{
    public string Name => "LibreTranslate";

    public async Task<string> TranslateAsync(string source, CancellationToken ct)
    {
        var payload = new Dictionary<string, string>
        {
            ["q"] = source,
            ["source"] = "en",
            ["target"] = "tr",
            ["format"] = "text"
        };

        // An empty or whitespace key is left out of the payload entirely.
        if (!string.IsNullOrWhiteSpace(apiKey))
            payload["api_key"] = apiKey;

        using var response = await http.PostAsJsonAsync(endpoint, payload, ct).ConfigureAwait(false);
        // A non-success status throws here, before the body is parsed.
        response.EnsureSuccessStatusCode();

        using var document = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false));
        // GetProperty throws if the reply has no such field.
        var translatedText = document.RootElement.GetProperty("translatedText");

        // A JSON null here becomes the exception below rather than a null result.
        return translatedText.GetString()?.Trim() ?? throw new InvalidOperationException("Translation service returned no translated text.");
    }
}
