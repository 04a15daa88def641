using System.Threading.Channels;
using PelreNix.Common;
using PelreNix.Core;
using PelreNix.OCR;
using PelreNix.Storage;
using PelreNix.Stubs;
using Serilog.Core;

namespace PelreNix.Tests.Core;

public class GameTranslationPipelineTests
{
    /// <summary>
    /// Upper bound for waiting on each expected event; NextAsync throws once it passes.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    [SkippableFact]
    public async Task Pipeline_lays_the_turkish_line_over_the_game_and_follows_its_window()
    {
        TempAppData.SkipWithoutOpenCv();
        await using var temp = await TempDatabase.OpenAsync();
        // The OCR engine is wrapped so the test can see exactly when the pipeline disposes it.
        var ocr = new DisposalWatch(OcrEngineFactory.Create("tesseract", OcrDeviceKind.Cpu, OnnxSessionBuilder.CreateDefault(), Logger.None).Engine!);
        var translator = new CachedTranslator(new GameLexiconTranslationEngine(), new TranslationCacheStore(temp.Db),
            new GlossaryStore(temp.Db), "offline", new GameCorrectionStore(temp.Db), new GameGlossaryStore(temp.Db));
        var historyOn = false;
        // History reads the flag through the lambda on every save, so flipping the local later
        // changes what is kept.
        var history = new HistoryStore(temp.Db, () => historyOn);
        // The game window's top-left corner is at (1000, 500) on screen; the text starts near
        // (200, 128) inside it.
        var window = new GameWindowStandIn(TempAppData.RenderLine("Open the map", 200, 150), 1000, 500);
        var pipeline = new GameTranslationPipeline(ocr, translator, history, window);
        var overlays = Channel.CreateUnbounded<IReadOnlyList<OverlayText>>();
        var states = Channel.CreateUnbounded<PipelineStatus>();
        pipeline.TranslationReady += lines => overlays.Writer.TryWrite(lines);
        pipeline.StatusChanged += status => states.Writer.TryWrite(status);
        var game = new GameCandidate("steam:10", "Test Game", "steam", "/games/test/game", 42);

        // The two empty lists are passed as the remaining Start arguments; Start returns true once
        // the pipeline is running.
        Assert.True(pipeline.Start(game, [], []));
        var line = Assert.Single(await NextAsync(overlays, lines => lines.Count > 0));
        Assert.Equal(("Haritayı aç", "Open the map"), (line.Text, line.SourceText));
        // Screen position is the text position in the frame plus the window's corner: about 200 +
        // 1000 = 1200 across and 128 + 500 = 628 down, hence the ranges.
        Assert.InRange(line.X, 1190, 1215);
        Assert.InRange(line.Y, 615, 640);

        // The ignore rule matches regardless of case, so the next overlay list is empty.
        // AllowSourceText given lowercase text lifts the same rule.
        pipeline.IgnoreSourceText("OPEN THE MAP");
        Assert.Empty(await NextAsync(overlays, _ => true));
        pipeline.AllowSourceText("open the map");
        Assert.Equal("Haritayı aç", Assert.Single(await NextAsync(overlays, _ => true)).Text);

        // Only what is translated while history is on is kept.
        historyOn = true;
        window.Frame = TempAppData.RenderLine("Open settings", 200, 150);
        // The predicate skips overlay lists that still show the old line while the new frame is
        // being picked up.
        Assert.Equal("Ayarları aç", Assert.Single(await NextAsync(overlays, lines => lines.Count > 0 && lines[0].Text != "Haritayı aç")).Text);
        // Exactly one row is stored: "Open the map" was translated while history was off.
        var row = Assert.Single(await history.SearchAsync(limit: 10));
        Assert.Equal(("Open settings", "Ayarları aç", "Test Game"), (row.Original, row.Turkish, row.GameName));

        window.State = GameWindowState.Minimized;
        Assert.Equal("Game window is minimized", (await NextAsync(states, status => status.State == "Paused")).Detail);
        // While the window is minimized, the overlay is cleared with an empty list.
        Assert.Empty(await NextAsync(overlays, _ => true));
        window.State = GameWindowState.Closed;
        await NextAsync(states, status => status.State == "TargetClosed");

        await pipeline.StopAsync();
        Assert.False(pipeline.IsRunning);
        // Stopping leaves the OCR engine alive, and only DisposeAsync releases it.
        Assert.False(ocr.Disposed);
        await pipeline.DisposeAsync();
        Assert.True(ocr.Disposed);
    }

    /// <summary>
    /// Reads items in order and drops those the predicate rejects. If none matches within Wait,
    /// ReadAsync throws OperationCanceledException.
    /// </summary>
    private static async Task<T> NextAsync<T>(Channel<T> channel, Func<T, bool> wanted)
    {
        using var timeout = new CancellationTokenSource(Wait);
        while (true)
        {
            var item = await channel.Reader.ReadAsync(timeout.Token);
            if (wanted(item)) return item;
        }
    }

    private sealed class DisposalWatch(IOcrEngine inner) : IOcrEngine
    {
        public bool Disposed { get; private set; }
        public string Name => inner.Name;
        public OcrDeviceKind Device => inner.Device;
        public Task<OcrRegionResult> RecognizeAsync(FrameBuffer frame, int x, int y, int w, int h, OcrOptions options, CancellationToken ct)
            => inner.RecognizeAsync(frame, x, y, w, h, options, ct);
        public ValueTask DisposeAsync()
        {
            Disposed = true;
            return inner.DisposeAsync();
        }
    }
}
