namespace PelreNix.Core;

/// <summary>
/// Google's free web translation endpoint, English to Turkish, no key.
/// </summary>
public sealed class GoogleWebTranslationEngine(HttpClient http) : ITranslationEngine
{
    private const string Endpoint = "https://translate.googleapis.com/translate_a/single?client=gtx&sl=en&tl=tr&dt=t&q=";

    public string Name => "Google Web MT";

    public async Task<string> TranslateAsync(string source, CancellationToken ct)
    {
        using var response = await http.GetAsync(Endpoint + Uri.EscapeDataString(source), ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var document = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false));
        // The answer is an array whose first item lists the translated sentences, each as
        // [translation, source, ...]; the translation is their concatenation.
        var translated = string.Concat(document.RootElement[0].EnumerateArray()
            .Select(sentence => sentence[0].GetString())).Trim();
        return translated.Length > 0 ? translated : throw new InvalidOperationException("Translation service returned no translated text.");
    }
}
