using System.Text.Json;

namespace PelreNix.Core;

/// <summary>
/// MyMemory's free endpoint, English to Turkish, no key. Its quota and errors come back in the
/// body's responseStatus, so anything but 200 there is a failure.
/// </summary>
public sealed class MyMemoryTranslationEngine(HttpClient http) : ITranslationEngine
{
    private const string Endpoint = "https://api.mymemory.translated.net/get?langpair=en%7Ctr&q=";

    public string Name => "MyMemory";

    public async Task<string> TranslateAsync(string source, CancellationToken ct)
    {
        using var response = await http.GetAsync(Endpoint + Uri.EscapeDataString(source), ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false));
        var root = document.RootElement;
        // The status is a number on success and sometimes a string on errors.
        var status = root.GetProperty("responseStatus");
        if ((status.ValueKind == JsonValueKind.Number ? status.GetInt32().ToString() : status.GetString()) != "200")
            throw new InvalidOperationException("Translation service refused the request: " + status);
        var translated = root.GetProperty("responseData").GetProperty("translatedText").GetString()?.Trim();
        return string.IsNullOrEmpty(translated) ? throw new InvalidOperationException("Translation service returned no translated text.") : translated;
    }
}
