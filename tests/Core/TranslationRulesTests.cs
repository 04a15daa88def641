/*
 * Checks the smart engine's token protection and fallback. It also checks the quality rules that
 * accept or refuse a translation, and that the lexicon's private phrase table stays reachable from
 * normalized screen text. MarkerEngine stands in for a service and echoes back any protection
 * markers it received.
 */
using System.Reflection;
using PelreNix.Common;
using PelreNix.Core;

namespace PelreNix.Tests.Core;

public class TranslationRulesTests
{
    [Fact]
    public async Task Smart_engine_protects_game_tokens_and_falls_back_when_one_is_lost()
    {
        var inner = new MarkerEngine(keepMarkers: true);
        var engine = new SmartGameTranslationEngine(inner);

        // Placeholder, number, time and both tags are each replaced by a numbered marker before
        // the inner engine sees the line.
        var kept = await engine.TranslateWithRouteAsync("Deal {0} damage to 3 enemies before 10:30 with <b>fire</b>", CancellationToken.None);

        Assert.Equal("Deal YULAQZX0000XZQ damage to YULAQZX0001XZQ enemies before YULAQZX0002XZQ with YULAQZX0003XZQfireYULAQZX0004XZQ", inner.Seen);
        // MarkerEngine returns the markers in lowercase and they are still restored to the
        // original tokens.
        Assert.Equal(("Sonuç: {0} 3 10:30 <b> </b>", "Marker"), (kept.Text, kept.Route));
        // A lost token makes the answer unusable; the lexicon cannot translate the line either, so
        // the English source is shown.
        var lost = await new SmartGameTranslationEngine(new MarkerEngine(keepMarkers: false))
            .TranslateWithRouteAsync("Carry {0} barrels across 3 rivers", CancellationToken.None);
        // The marker-free reply is refused. With no lexicon translation either, the source line is
        // returned unchanged.
        Assert.Equal("Carry {0} barrels across 3 rivers", lost.Text);
        // A known phrase never reaches the service.
        Assert.Equal("Ayarları aç!", (await engine.TranslateAsync("OPEN SETTINGS!", CancellationToken.None)));
        // Turkish reduplication in the answer is meant and stays doubled.
        Assert.Equal("Yavaş yavaş ilerle", await new SmartGameTranslationEngine(new MarkerEngine(keepMarkers: true, reply: "Yavaş yavaş ilerle"))
            .TranslateAsync("Move forward slowly", CancellationToken.None));
    }

    /// <summary>
    /// Cases that are refused include an echo of the source in other case, a reply that keeps an
    /// English word, and a reply that dropped a marker.
    /// </summary>
    [Theory]
    [InlineData("Open the gate", "Kapıyı aç", true)]
    [InlineData("Open the gate", "open the GATE", false)]
    [InlineData("Open the gate", "Open kapı", false)]
    [InlineData("Press E to interact", "E tuşuna bas", false)]
    [InlineData("Press E to interact", "E tuşuyla etkileşime geç", true)]
    [InlineData("HP", "Can", true)]
    [InlineData("Zq", "Bir", false)]
    [InlineData("Take {YULAFORCE0000_0000} now", "Hemen al", false)]
    [InlineData("Bring it back", "Onu harem'e getir", false)]
    public void Quality_check_refuses_echoes_english_and_lost_markers(string source, string target, bool acceptable)
        => Assert.Equal(acceptable, TranslationQuality.IsAcceptable(source, target));

    [Fact]
    public void Lexicon_phrases_are_found_again_from_screen_text()
    {
        // Reads the private static Phrases table by reflection; a rename of that field makes this
        // test throw.
        var phrases = (Dictionary<string, string>)typeof(GameLexiconTranslationEngine)
            .GetField("Phrases", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

        // No two phrases may fall together under normalization, or one is lost.
        Assert.Equal(phrases.Count, phrases.Keys.Select(TextUtils.NormalizeForCache).Distinct().Count());
        // Every phrase, capitalized and ending with a full stop as on screen, must still count as
        // an exact phrase.
        Assert.All(phrases.Keys, key => Assert.True(GameLexiconTranslationEngine.IsExactPhrase(char.ToUpperInvariant(key[0]) + key[1..] + "."), key));
    }

    [Fact]
    public void Ocr_label_check_takes_a_capital_pronoun_or_article()
        => Assert.True(GameLexiconTranslationEngine.IsKnownOcrLabel("A new quest"));

    private sealed class MarkerEngine(bool keepMarkers, string reply = "Sonuç: ") : ITranslationEngine
    {
        public string Seen { get; private set; } = "";
        public string Name => "Marker";
        public Task<string> TranslateAsync(string source, CancellationToken ct)
        {
            Seen = source;
            var markers = System.Text.RegularExpressions.Regex.Matches(source, "YULAQZX\\d{4}XZQ").Select(m => m.Value.ToLowerInvariant());
            return Task.FromResult(reply + (keepMarkers ? string.Join(" ", markers) : "yok"));
        }
    }
}
