/*
 * Drives CachedTranslator with a table-backed engine that counts its calls. The test shows that
 * forced glossary terms are masked before the engine sees the line. It also shows that a repeat
 * line is answered from the in-memory cache, then from the stored cache. Finally, game corrections
 * and new terms only take effect after InvalidateGlossaryCache.
 */
using PelreNix.Common;
using PelreNix.Core;
using PelreNix.Storage;

namespace PelreNix.Tests.Core;

public class CachedTranslatorTests
{
    [Fact]
    public async Task Glossary_corrections_and_both_caches_shape_the_translation()
    {
        await using var temp = await TempDatabase.OpenAsync();
        // The table keys show what reaches the engine: forced terms replaced by numbered markers
        // and the double space collapsed. Any other text makes the engine throw.
        var engine = new TableEngine(new()
        {
            ["Take the {YULAFORCE0000_0000} to the Captain"] = "{YULAFORCE0000_0000} taşını Captain yanına götür",
            ["Take the {YULAFORCE0000_0000} to the {YULAFORCE0000_0001}"] = "{YULAFORCE0000_0000} taşını {YULAFORCE0000_0001} yanına götür",
        });
        var glossary = new GlossaryStore(temp.Db);
        var corrections = new GameCorrectionStore(temp.Db);
        var translator = new CachedTranslator(engine, new TranslationCacheStore(temp.Db), glossary, "automatic",
            corrections, new GameGlossaryStore(temp.Db));
        await glossary.UpsertAsync("Moonstone", "Aytaşı", force: true, "term");
        // "Captain" is not forced, so it stays in the text sent to the engine. It still shows up
        // as "Kaptan" in the first result.
        await glossary.UpsertAsync("Captain", "Kaptan", force: false, "term");
        const string line = "Take the  Moonstone to the Captain";

        var first = await translator.TranslateAsync("g1", line, CancellationToken.None);
        Assert.Equal(("Aytaşı taşını Kaptan yanına götür", "Table", false), (first.Text, first.Engine, first.FromCache));
        var hot = await translator.TranslateAsync("g1", line, CancellationToken.None);
        translator.ClearHotTranslationCache();
        var stored = await translator.TranslateAsync("g1", line, CancellationToken.None);
        Assert.Equal([(true, first.Text), (true, first.Text)], new[] { (hot.FromCache, hot.Text), (stored.FromCache, stored.Text) });
        // Three lookups of the same line cost one engine call. The second is answered by the hot
        // cache, and the third, after that cache is cleared, by the stored cache.
        Assert.Equal(1, engine.Calls);

        // A forced term that is the whole line, and a game correction, answer without the engine.
        var exact = await translator.TranslateAsync("g1", "moonstone!", CancellationToken.None);
        Assert.Equal(("Aytaşı", "Quadarel oyun sözlüğü"), (exact.Text, exact.Engine));
        await corrections.UpsertAsync("g1", TextUtils.NormalizeForCache(line), line, "Aytaşını kaptana ver");
        await glossary.UpsertAsync("Captain", "Kaptan Volo", force: true, "term");
        // Until InvalidateGlossaryCache runs, the translator still returns the earlier text,
        // applying neither the new correction nor the new forced term.
        Assert.Equal("Aytaşı taşını Kaptan yanına götür", (await translator.TranslateAsync("g1", line, CancellationToken.None)).Text);
        translator.InvalidateGlossaryCache();
        var corrected = await translator.TranslateAsync("g1", line, CancellationToken.None);
        Assert.Equal(("Aytaşını kaptana ver", "Bu oyun için kaydedilen düzeltme"), (corrected.Text, corrected.Engine));

        // The new forced term applies in another game, where no correction exists.
        Assert.Equal("Aytaşı taşını Kaptan Volo yanına götür", (await translator.TranslateAsync("g2", line, CancellationToken.None)).Text);
        Assert.Equal(2, engine.Calls);
    }

    /// <summary>
    /// Returns canned answers from the table and counts every call. An unlisted source throws
    /// KeyNotFoundException, so any unexpected engine input fails the test.
    /// </summary>
    private sealed class TableEngine(Dictionary<string, string> table) : ITranslationEngine
    {
        public int Calls { get; private set; }
        public string Name => "Table";
        public Task<string> TranslateAsync(string source, CancellationToken ct)
        {
            Calls++;
            return Task.FromResult(table[source]);
        }
    }
}
