using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace PelreNix.Core;

/// <summary>
/// DeepL's API, English to Turkish. An old ":fx" Free key goes to the free endpoint; the dashed UUID
/// key of the free API Developer plan has the shape of a paid key and goes to the main endpoint.
/// </summary>
public sealed class DeepLTranslationEngine(HttpClient http, string apiKey, DeepLApiKeyType keyType) : ITranslationEngine
{
    public string Name => keyType == DeepLApiKeyType.Developer ? "DeepL API Developer" : "DeepL API Free";

    public async Task<string> TranslateAsync(string source, CancellationToken ct)
    {
        var endpoint = keyType == DeepLApiKeyType.Free
            ? "https://api-free.deepl.com/v2/translate"
            : "https://api.deepl.com/v2/translate";
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(new { text = new[] { source }, source_lang = "EN", target_lang = "TR" })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("DeepL-Auth-Key", apiKey);
        // Quota, key and rate errors are HTTP errors, so they throw here and the caller falls back.
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var document = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false));
        var translated = document.RootElement.GetProperty("translations")[0].GetProperty("text").GetString()?.Trim();
        return string.IsNullOrEmpty(translated) ? throw new InvalidOperationException("Translation service returned no translated text.") : translated;
    }
}
