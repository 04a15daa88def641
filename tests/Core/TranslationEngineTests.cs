/*
 * Tests the translation engine chain against canned HTTP replies from LocalHandler, so no real
 * service is reached. It covers the automatic Google, MyMemory and lexicon fallback order, DeepL
 * endpoint and key handling with fallback on refusal, and the LibreTranslate request body. It also
 * checks how long text is cut into pieces and how their routes are joined. Last, it runs the Argos
 * server script as a real python3 process and follows it through suspension, cancellation and
 * disposal.
 */
using System.Net;
using System.Text.Json;
using PelreNix.Core;

namespace PelreNix.Tests.Core;

public class TranslationEngineTests
{
    private const string Google = "translate.googleapis.com";
    private const string MyMemory = "api.mymemory.translated.net";

    /// <summary>
    /// Only Google up gives Google's answer. With Google down but MyMemory up, MyMemory answers.
    /// With both down, MyMemory's 429 warning reply is refused too, and the offline lexicon
    /// answers.
    /// </summary>
    [Theory]
    [InlineData(true, true, "Nadir silahı kuşan", "Google Web MT")]
    // Google answers in English, which counts as a failure.
    [InlineData(false, true, "Nadir silahı hemen kuşan", "MyMemory")]
    [InlineData(false, false, "Kuşan Nadir Silah", "Quadarel oyun sözlüğü")]
    public async Task Automatic_chain_as_the_app_builds_it(bool googleUp, bool myMemoryUp, string expected, string route)
    {
        // Replies are chosen by request host. When only MyMemory is "up", Google still answers,
        // but in English, which the chain must treat as a failure.
        var handler = new LocalHandler(request => request.RequestUri!.Host switch
        {
            Google when googleUp => LocalHandler.Json("""[[["Nadir silahı kuşan","Equip rare weapon",null]],null,"en"]"""),
            Google when myMemoryUp => LocalHandler.Json("""[[["Equip the rare weapon","Equip rare weapon",null]],null,"en"]"""),
            Google => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable),
            MyMemory when myMemoryUp => LocalHandler.Json("""{"responseData":{"translatedText":"Nadir silahı hemen kuşan"},"responseStatus":200}"""),
            _ => LocalHandler.Json("""{"responseData":{"translatedText":"MYMEMORY WARNING: YOU USED ALL AVAILABLE FREE TRANSLATIONS"},"responseStatus":429}"""),
        });
        var http = new HttpClient(handler);
        // The nesting is the app's own: the smart engine wraps the long-text splitter with a limit
        // of 450, which wraps the automatic chain of Google, MyMemory and lexicon.
        var engine = new SmartGameTranslationEngine(new LongTextTranslationEngine(
            new AutomaticFreeTranslationEngine(new GoogleWebTranslationEngine(http), new MyMemoryTranslationEngine(http), new GameLexiconTranslationEngine()), 450));

        var result = await engine.TranslateWithRouteAsync("Equip rare weapon", CancellationToken.None);

        Assert.Equal((expected, route), (result.Text, result.Route));
        // The first recorded request is always Google's, asked for English to Turkish with the
        // line URL-encoded as the last query parameter.
        Assert.Contains("sl=en&tl=tr", handler.Requests[0].Request.RequestUri!.Query);
        Assert.EndsWith("q=Equip%20rare%20weapon", handler.Requests[0].Request.RequestUri!.Query);
    }

    /// <summary>
    /// A key ending in ":fx" selects the Free type and endpoint; a key without it selects the
    /// Developer endpoint.
    /// </summary>
    [Theory]
    [InlineData("3f1c2a9e-5b7d-4e8f-9a0b-1c2d3e4f5a6b:fx", DeepLApiKeyType.Free, "api-free.deepl.com", "DeepL API Free")]
    [InlineData("3f1c2a9e-5b7d-4e8f-9a0b-1c2d3e4f5a6b", DeepLApiKeyType.Developer, "api.deepl.com", "DeepL API Developer")]
    public async Task DeepL_sends_the_key_to_its_endpoint_and_falls_back_when_refused(string key, DeepLApiKeyType type, string host, string name)
    {
        // Once set, every DeepL request is refused with status 456, and ResilientTranslationEngine
        // must then answer from the lexicon.
        var quotaUsed = false;
        var handler = new LocalHandler(_ => quotaUsed
            ? new HttpResponseMessage((HttpStatusCode)456)
            : LocalHandler.Json("""{"translations":[{"detected_source_language":"EN","text":"Gece yarısı köprüde buluşalım."}]}"""));
        var engine = new ResilientTranslationEngine(new DeepLTranslationEngine(new HttpClient(handler), key, type), new GameLexiconTranslationEngine());

        var answered = await engine.TranslateWithRouteAsync("Let us meet on the bridge at midnight.", CancellationToken.None);
        quotaUsed = true;
        var fallback = await engine.TranslateWithRouteAsync("Open the map", CancellationToken.None);

        Assert.Equal(("Gece yarısı köprüde buluşalım.", name), (answered.Text, answered.Route));
        Assert.Equal(("Haritayı aç", "Quadarel oyun sözlüğü"), (fallback.Text, fallback.Route));
        // Only the first, accepted request is inspected for its URL, auth header and JSON body.
        var (request, body) = handler.Requests[0];
        Assert.Equal($"https://{host}/v2/translate", request.RequestUri!.ToString());
        Assert.Equal("DeepL-Auth-Key " + key, request.Headers.Authorization!.ToString());
        using var json = JsonDocument.Parse(body);
        Assert.Equal(("Let us meet on the bridge at midnight.", "EN", "TR"), (json.RootElement.GetProperty("text")[0].GetString(),
            json.RootElement.GetProperty("source_lang").GetString(), json.RootElement.GetProperty("target_lang").GetString()));
    }

    [Fact]
    public async Task LibreTranslate_posts_the_line_and_leaves_out_a_blank_key()
    {
        var handler = new LocalHandler(_ => LocalHandler.Json("""{"translatedText":" Kapıyı aç "}"""));
        // The key is a single space, which counts as blank. The reply's surrounding spaces are
        // trimmed from the result.
        var engine = new LibreTranslateEngine(new HttpClient(handler), "http://localhost:5000/translate", " ");

        Assert.Equal("Kapıyı aç", await engine.TranslateAsync("Open the door", CancellationToken.None));
        using var json = JsonDocument.Parse(handler.Requests[0].Body);
        Assert.Equal("Open the door", json.RootElement.GetProperty("q").GetString());
        Assert.False(json.RootElement.TryGetProperty("api_key", out _));
    }

    [Fact]
    public async Task LongText_cuts_at_line_and_sentence_ends_and_joins_the_routes()
    {
        var inner = new RecordingEngine();
        var engine = new LongTextTranslationEngine(inner, 30);

        // With a limit of 30, the line break splits first. "First part is here. Second part" is 31
        // characters, so it is cut at the sentence end. The 37-character third line is cut at a
        // word boundary after "Third part goes on and on", which is 25 characters.
        var result = await engine.TranslateWithRouteAsync("First part is here. Second part\nThird part goes on and on without end", CancellationToken.None);

        Assert.Equal(["First part is here.", "Second part", "Third part goes on and on", "without end"], inner.Seen);
        // Each piece is bracketed by RecordingEngine; pieces of one line rejoin with a space and
        // lines with the original line break.
        Assert.Equal("[First part is here.] [Second part]\n[Third part goes on and on] [without end]", result.Text);
        // RecordingEngine alternates A, B, A, B over the four pieces, and the distinct routes are
        // joined as "A + B".
        Assert.Equal("A + B", result.Route);
    }

    [Fact]
    public async Task Argos_engine_runs_the_server_script_on_the_stand_in()
    {
        var folder = Directory.CreateTempSubdirectory("pelrenix-argos-").FullName;
        try
        {
            var script = Path.Combine(folder, "argos_server.py");
            // The script comes from the test output folder. It is copied so its path in /proc
            // identifies only this test's server.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "argos", "argos_server.py"), script);
            var package = Directory.CreateDirectory(Path.Combine(folder, "packages", "translate-en_tr-1_5")).FullName;
            File.WriteAllText(Path.Combine(package, "metadata.json"), """{"from_code":"en","to_code":"tr"}""");
            File.WriteAllText(Path.Combine(package, "stand-in-dictionary.json"), """{"open":"aç","map":"harita","fast":"çabuk"}""");
            var engine = new ArgosLocalTranslationEngine("python3", script, Path.Combine(AppContext.BaseDirectory, "stubs"));

            Assert.Equal("aç harita", await engine.TranslateAsync("open map", CancellationToken.None));
            Assert.Equal("çabuk: \"ölçü\"", await engine.TranslateAsync("fast: \"ölçü\"", CancellationToken.None));
            // Both translations went through one long-lived server process.
            var server = Assert.Single(ServerPids(script));

            // A request cancelled while the server is held keeps the server, and its late reply
            // does not answer the next request.
            Signal("STOP", server);
            using (var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(300)))
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => engine.TranslateAsync("open", timeout.Token));
            Signal("CONT", server);
            // After SIGCONT, the answer must be for "map", not the late reply to the cancelled
            // "open". The pid check shows the same server was kept.
            Assert.Equal("harita", await engine.TranslateAsync("map", CancellationToken.None));
            Assert.Equal([server], ServerPids(script));
            File.Delete(Path.Combine(package, "metadata.json"));
            // With the package metadata gone, the server can no longer translate, and the engine
            // reports it as InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => engine.TranslateAsync("open", CancellationToken.None));

            await engine.DisposeAsync();
            // DisposeAsync stops the server process, so no process with the script path remains.
            Assert.Empty(ServerPids(script));
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// Lists processes whose command line mentions the script by scanning /proc, so it works only
    /// on Linux. Entries that cannot be read, such as non-process folders or processes that have
    /// just exited, are skipped through IOException.
    /// </summary>
    private static List<string> ServerPids(string script) => Directory.EnumerateDirectories("/proc")
        .Where(process => { try { return File.ReadAllText(Path.Combine(process, "cmdline")).Contains(script); } catch (IOException) { return false; } })
        .Select(Path.GetFileName).ToList()!;

    private static void Signal(string signal, string pid) => System.Diagnostics.Process.Start("kill", ["-" + signal, pid])!.WaitForExit();

    /// <summary>
    /// Records every piece it is given and alternates its route name. TranslateAsync throws, so the
    /// splitter must call the route-returning method.
    /// </summary>
    private sealed class RecordingEngine : ITranslationEngine, ITranslationRouteEngine
    {
        public List<string> Seen { get; } = [];
        public string Name => "A";
        public Task<string> TranslateAsync(string source, CancellationToken ct) => throw new NotSupportedException();
        public Task<TranslationExecutionResult> TranslateWithRouteAsync(string source, CancellationToken ct)
        {
            Seen.Add(source);
            return Task.FromResult(new TranslationExecutionResult($"[{source}]", Seen.Count % 2 == 1 ? "A" : "B"));
        }
    }
}
