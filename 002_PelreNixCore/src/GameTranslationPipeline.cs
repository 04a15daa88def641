using System.Diagnostics;
using System.Threading.Channels;
using PelreNix.Common;
using PelreNix.OCR;
using PelreNix.Storage;

namespace PelreNix.Core;

/// <summary>
/// The live translation loop. A scan loop captures the game window, reads each enabled scan region
/// (or the whole window) whose pixels changed, and queues text it has not translated yet; a
/// translation loop works through that queue with CachedTranslator, so translation never holds up
/// capture. Lines whose translation is ready go out through TranslationReady in screen pixels.
/// The pipeline owns the OCR engine and disposes it.
/// </summary>
public sealed class GameTranslationPipeline : IAsyncDisposable
{
    private static readonly TimeSpan PassInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// A line whose translation failed or still read as English is asked for again after this.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(10);
    private static readonly ScanRegion WholeWindow = new("", "", new RelativeRegion(0, 0, 1, 1));

    private readonly IOcrEngine _ocr;
    private readonly CachedTranslator _translator;
    private readonly HistoryStore _history;
    private readonly IGameWindowCapture _window;
    private readonly OcrOptions _ocrOptions = new();
    private readonly object _gate = new();
    private readonly SemaphoreSlim _wake = new(0);
    private readonly HashSet<string> _ignored = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LineState> _lines = new(StringComparer.Ordinal);
    private Dictionary<string, (int Fingerprint, IReadOnlyList<OcrLine> Lines)> _regionLines = new(StringComparer.Ordinal);
    private Channel<PendingLine> _queue = Channel.CreateUnbounded<PendingLine>();
    private PipelineWorker? _scanWorker;
    private PipelineWorker? _translationWorker;
    private GameCandidate? _game;
    private ScanRegion[] _regions = [];
    private IReadOnlyList<OcrLine> _visibleLines = [];
    private (int Left, int Top) _origin;
    private IReadOnlyList<OverlayText> _shown = [];
    private GameWindowState? _windowState;
    private PipelineStatus _lastStatus = PipelineStatus.Idle;
    private float _confidence;

    public event Action<IReadOnlyList<OverlayText>>? TranslationReady;
    public event Action<PipelineStatus>? StatusChanged;

    /// <summary>
    /// window is the game window seam; without it the Windows capture is used.
    /// </summary>
    public GameTranslationPipeline(IOcrEngine ocr, CachedTranslator translator, HistoryStore history,
        IGameWindowCapture? window = null)
    {
        _ocr = ocr;
        _translator = translator;
        _history = history;
        _window = window ?? new GameWindowCapture();
    }

    public bool IsRunning => _scanWorker?.IsRunning == true;

    /// <summary>
    /// Starts both loops. False means the pipeline runs but waits for the game window to come to
    /// the front.
    /// </summary>
    public bool Start(GameCandidate game, ScanRegion[] regions, IEnumerable<string> ignoredTexts)
    {
        lock (_gate)
        {
            _game = game;
            _regions = regions;
            _ignored.Clear();
            foreach (var text in ignoredTexts) _ignored.Add(TextUtils.NormalizeForCache(text));
            _lines.Clear();
            _regionLines = new(StringComparer.Ordinal);
            _visibleLines = [];
            _shown = [];
            _windowState = null;
            _queue = Channel.CreateUnbounded<PendingLine>();
        }
        var inFront = _window.Capture(game).State == GameWindowState.Visible;
        _scanWorker = new PipelineWorker("ScanLoop", ScanLoopAsync,
            (ex, _) => Report(new PipelineStatus("Recovering", 0, 0, 0, 0, "Capture/OCR failed: " + ex.Message, ReasonCode: "capture-failed")));
        _translationWorker = new PipelineWorker("TranslationLoop", TranslationLoopAsync,
            (ex, _) => Report(new PipelineStatus("Recovering", 0, 0, 0, 0, "Translation failed: " + ex.Message, ReasonCode: "translation-failed")));
        _scanWorker.Start();
        _translationWorker.Start();
        return inFront;
    }

    public async Task StopAsync()
    {
        if (_scanWorker is not null) await _scanWorker.DisposeAsync().ConfigureAwait(false);
        if (_translationWorker is not null) await _translationWorker.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// An empty list scans the whole window. Every region is read again on the next pass.
    /// </summary>
    public void SetScanRegions(ScanRegion[] regions)
    {
        lock (_gate)
        {
            _regions = regions;
            _regionLines = new(StringComparer.Ordinal);
        }
        Wake();
    }

    /// <summary>
    /// Called after the region selector closes: the game comes back to the front and scanning goes
    /// on at once.
    /// </summary>
    public void ResumeTargetWindow()
    {
        if (_game is { } game) _window.BringToFront(game);
        Wake();
    }

    public void IgnoreSourceText(string source)
    {
        lock (_gate) _ignored.Add(TextUtils.NormalizeForCache(source));
        Publish();
    }

    public void AllowSourceText(string source)
    {
        lock (_gate) _ignored.Remove(TextUtils.NormalizeForCache(source));
        Publish();
        Wake();
    }

    /// <summary>
    /// The lines on screen are translated again under the new glossary and corrections; their
    /// current translation stays until the new one is ready.
    /// </summary>
    public void RefreshTranslationsAfterRulesChanged()
    {
        lock (_gate)
        {
            foreach (var line in _lines.Values) line.Refresh = true;
        }
        Wake();
    }

    private void Wake()
    {
        if (_wake.CurrentCount == 0) _wake.Release();
    }

    private async Task ScanLoopAsync(CancellationToken ct)
    {
        while (true)
        {
            await ScanOnceAsync(ct).ConfigureAwait(false);
            await _wake.WaitAsync(PassInterval, ct).ConfigureAwait(false);
        }
    }

    private async Task ScanOnceAsync(CancellationToken ct)
    {
        var game = _game!;
        var started = Stopwatch.GetTimestamp();
        var window = _window.Capture(game);
        var captureMs = ElapsedMs(started);
        var previousState = _windowState;
        _windowState = window.State;
        if (window.State != GameWindowState.Visible || window.Frame is not { } frame)
        {
            if (previousState != window.State)
            {
                // Lines of a window that is not on screen must not stay over the desktop, and the
                // regions are read afresh when it comes back.
                lock (_gate)
                {
                    _visibleLines = [];
                    _regionLines = new(StringComparer.Ordinal);
                }
                Publish();
            }
            Report(window.State switch
            {
                GameWindowState.Closed => new PipelineStatus("TargetClosed", captureMs, 0, 0, 0, "Game was closed; reopen it or stop translation", ReasonCode: "target-closed"),
                GameWindowState.Minimized => new PipelineStatus("Paused", captureMs, 0, 0, 0, "Game window is minimized", ReasonCode: "minimized"),
                GameWindowState.Background => new PipelineStatus("Paused", captureMs, 0, 0, 0, "Return to the game to continue translating", ReasonCode: "background"),
                _ => new PipelineStatus("Recovering", captureMs, 0, 0, 0, "Game window is unavailable; waiting to reconnect", ReasonCode: "window-unavailable"),
            });
            return;
        }
        if (previousState != GameWindowState.Visible)
            Report(new PipelineStatus("Active", captureMs, 0, 0, 0, "Game visible; monitoring text", ReasonCode: "visible"));

        ScanRegion[] regions;
        Dictionary<string, (int Fingerprint, IReadOnlyList<OcrLine> Lines)> known;
        lock (_gate)
        {
            regions = _regions.Length == 0 ? [WholeWindow] : _regions.Where(region => region.Enabled).ToArray();
            known = _regionLines;
        }
        var read = new Dictionary<string, (int Fingerprint, IReadOnlyList<OcrLine> Lines)>(StringComparer.Ordinal);
        var ocrMs = 0L;
        var confidences = new List<float>();
        foreach (var region in regions)
        {
            var (x, y, w, h) = region.Bounds.ToPixels(frame.Width, frame.Height);
            var fingerprint = Fingerprint(frame, x, y, w, h);
            // Unchanged pixels keep the lines read from them last time.
            if (known.TryGetValue(region.Id, out var previous) && previous.Fingerprint == fingerprint)
            {
                read[region.Id] = previous;
                continue;
            }
            var ocrStarted = Stopwatch.GetTimestamp();
            var result = await _ocr.RecognizeAsync(frame, x, y, w, h, _ocrOptions, ct).ConfigureAwait(false);
            ocrMs += ElapsedMs(ocrStarted);
            confidences.Add(result.AverageConfidence);
            read[region.Id] = (fingerprint, result.Lines.Select(line => line with { RegionId = region.Id, RegionName = region.Name }).ToList());
        }

        var queued = 0;
        var waiting = 0;
        var lines = read.Values.SelectMany(region => region.Lines).ToList();
        lock (_gate)
        {
            // A rules change or a scan-region change during OCR keeps its fresh state.
            if (ReferenceEquals(known, _regionLines)) _regionLines = read;
            _visibleLines = lines;
            _origin = (window.Left, window.Top);
            foreach (var line in lines)
            {
                var key = TextUtils.NormalizeForCache(line.Text);
                if (key.Length == 0 || _ignored.Contains(key)) continue;
                if (!_lines.TryGetValue(key, out var state)) _lines[key] = state = new LineState();
                if (!state.Queued && (state.Refresh || state.Result is null && Stopwatch.GetTimestamp() >= state.RetryAt))
                {
                    state.Queued = true;
                    state.Refresh = false;
                    _queue.Writer.TryWrite(new PendingLine(line.Text, key, line.RegionName, Stopwatch.GetTimestamp()));
                    queued++;
                }
                if (state.Result is null) waiting++;
            }
        }
        Publish();

        if (confidences.Count == 0)
        {
            Report(new PipelineStatus("Watching", captureMs, 0, 0, _confidence, "Waiting for screen text to change", ReasonCode: "unchanged"));
            return;
        }
        _confidence = confidences.Average();
        Report(lines.Count == 0
            ? new PipelineStatus("Watching", captureMs, ocrMs, 0, _confidence, "No readable text found", ReasonCode: "no-text")
            : queued > 0
                ? new PipelineStatus("Scanning", captureMs, ocrMs, 0, _confidence, $"{queued} new text regions queued for translation", _queue.Reader.Count, "queued")
                : waiting > 0
                    ? new PipelineStatus("Scanning", captureMs, ocrMs, 0, _confidence, "Text found; waiting for a complete Turkish translation", _queue.Reader.Count, "waiting")
                    : new PipelineStatus("Active", captureMs, ocrMs, 0, _confidence, $"{lines.Count} text regions translated", ReasonCode: "translated"));
    }

    private async Task TranslationLoopAsync(CancellationToken ct)
    {
        var game = _game!;
        await foreach (var pending in _queue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
        {
            var queueWaitMs = ElapsedMs(pending.Enqueued);
            TranslationResult result;
            try
            {
                result = await _translator.TranslateAsync(game.Id, pending.Text, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                Retry(pending.Key);
                Report(new PipelineStatus("Recovering", 0, 0, ElapsedMs(pending.Enqueued), _confidence, "Translation failed: " + ex.Message,
                    _queue.Reader.Count, "translation-failed", queueWaitMs));
                continue;
            }
            var translationMs = ElapsedMs(pending.Enqueued);
            var engineMs = (long)result.Latency.TotalMilliseconds;
            // CachedTranslator hands back an answer that failed its quality check without storing
            // it; such a line is not shown and is asked for again later.
            if (!result.StoryConsistency || string.IsNullOrWhiteSpace(result.Text))
            {
                Retry(pending.Key);
                Report(new PipelineStatus("Scanning", 0, 0, translationMs, _confidence, "Translation was rejected because it still looks like English",
                    _queue.Reader.Count, "rejected", queueWaitMs, engineMs, result.FromCache, result.Engine, result.PersistenceAvailable));
                continue;
            }
            lock (_gate)
            {
                if (_lines.TryGetValue(pending.Key, out var state))
                {
                    state.Result = result;
                    state.Queued = false;
                }
            }
            Publish();

            var (reason, detail) = result.PersistenceAvailable
                ? ("translated", "Translation result ready")
                : ("cache-unavailable", "Translation ready; translation memory is unavailable");
            try
            {
                await _history.AddAsync(new HistoryEntry(0, game.Id, game.Name, pending.Text, result.Text, null,
                    pending.RegionName, result.Engine, "Balanced", DateTime.UtcNow), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                (reason, detail) = ("history-failed", "Translation ready; history could not be saved");
            }
            var stillQueued = _queue.Reader.Count;
            Report(new PipelineStatus(stillQueued > 0 ? "Scanning" : "Active", 0, 0, translationMs, _confidence,
                stillQueued > 0 && reason == "translated" ? "Some text is still translating…" : detail,
                stillQueued, reason, queueWaitMs, engineMs, result.FromCache, result.Engine, result.PersistenceAvailable));
        }
    }

    private void Retry(string key)
    {
        lock (_gate)
        {
            if (!_lines.TryGetValue(key, out var state)) return;
            state.Queued = false;
            state.RetryAt = Stopwatch.GetTimestamp() + (long)(RetryDelay.TotalSeconds * Stopwatch.Frequency);
        }
    }

    /// <summary>
    /// Raises TranslationReady with the translated, not ignored lines in screen pixels, only when
    /// they differ from the last ones sent; an empty list clears the overlay.
    /// </summary>
    private void Publish()
    {
        List<OverlayText> shown;
        lock (_gate)
        {
            shown = [];
            foreach (var line in _visibleLines)
            {
                var key = TextUtils.NormalizeForCache(line.Text);
                if (_ignored.Contains(key) || !_lines.TryGetValue(key, out var state) || state.Result is not { } result) continue;
                shown.Add(new OverlayText(result.Text, _origin.Left + line.X, _origin.Top + line.Y, line.W, line.H,
                    line.Text, line.RegionId, line.RegionName));
            }
            if (shown.SequenceEqual(_shown)) return;
            _shown = shown;
            // Raised under the gate, so batches from both loops reach the App in the order they were built.
            TranslationReady?.Invoke(shown);
        }
    }

    /// <summary>
    /// A status equal to the last one but for its capture time is not raised again.
    /// </summary>
    private void Report(PipelineStatus status)
    {
        lock (_gate)
        {
            if (status with { CaptureMs = 0 } == _lastStatus with { CaptureMs = 0 }) return;
            _lastStatus = status;
        }
        StatusChanged?.Invoke(status);
    }

    private static int Fingerprint(FrameBuffer frame, int x, int y, int w, int h)
    {
        var hash = new HashCode();
        for (var row = y; row < y + h; row++)
            hash.AddBytes(frame.Pixels.AsSpan(row * frame.Stride + x * 4, w * 4));
        return hash.ToHashCode();
    }

    private static long ElapsedMs(long started) => (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        await _ocr.DisposeAsync().ConfigureAwait(false);
    }

    private sealed record PendingLine(string Text, string Key, string RegionName, long Enqueued);

    /// <summary>
    /// One distinct source text of this run: its translation once ready, whether it waits in the
    /// queue, whether a rules change asks for it again, and when a failed one may be retried.
    /// </summary>
    private sealed class LineState
    {
        public TranslationResult? Result;
        public bool Queued;
        public bool Refresh;
        public long RetryAt;
    }
}
