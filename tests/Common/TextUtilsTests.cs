/*
 * Pins how screen text is normalized into lexicon keys and how raw OCR text is tidied.
 * NormalizeForCache lowercases the text and folds curly quotes, ellipses and diacritics. It
 * returns an empty string when only digits, punctuation or space remain.
 */
using PelreNix.Common;

namespace PelreNix.Tests.Common;

public class TextUtilsTests
{
    [Theory]
    // Screen text must meet the lexicon's normalized phrase keys and sentence patterns.
    [InlineData("Quest updated: Find the hidden observatory.", "quest updated find the hidden observatory")]
    [InlineData("I thought we’d lost the trail, but the tracks continue north.", "i thought we'd lost the trail but the tracks continue north")]
    [InlineData("Leave the ruins before the timer reaches 00:30.", "leave the ruins before the timer reaches 00:30")]
    [InlineData("Slimes Defeated: 15/10", "slimes defeated 15 10")]
    [InlineData("  Anti-Aliasing  ", "anti-aliasing")]
    [InlineData("Press Ctrl + E to interact", "press ctrl + e to interact")]
    [InlineData("Welcome to Idleon! Claim your starter", "welcome to idleon claim your starter")]
    [InlineData("Heating up…", "heating up")]
    [InlineData("I", "i")]
    [InlineData("BÖLGE", "bolge")]
    public void NormalizeForCache_gives_the_lexicon_key(string screen, string key)
        => Assert.Equal(key, TextUtils.NormalizeForCache(screen));

    /// <summary>
    /// Empty, blank, digits-only and punctuation-only input all give an empty key, so callers can
    /// treat such lines as having nothing to translate.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("12/30")]
    [InlineData("... !!")]
    public void NormalizeForCache_is_empty_when_nothing_is_to_translate(string screen)
        => Assert.Equal("", TextUtils.NormalizeForCache(screen));

    [Fact]
    public void CleanOcrText_tidies_and_keeps_case()
    {
        // Stray pipes at the edges, tabs and line breaks collapse to single spaces while the case
        // stays as read.
        Assert.Equal("Press E to interact", TextUtils.CleanOcrText(" | Press\tE \r\n to  interact | "));
        // The curly apostrophe becomes a straight one and the single "fi" ligature character is
        // split into two letters.
        Assert.Equal("Captain's field", TextUtils.CleanOcrText("Captain’s \uFB01eld"));
    }
}
