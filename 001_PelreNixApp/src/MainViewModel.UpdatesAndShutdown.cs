/*
 * Reads newly appeared overlay lines aloud, shows OCR and translation latency, and stops or shuts
 * down the translation pipeline while keeping bound UI state current. ObserveSpeechLines compares
 * whitespace-normalised fingerprints of the selected region's lines with those seen on the
 * previous call and queues only new ones for speech. UpdateLatencyMetrics keeps a bounded window
 * of translation timings and reports their p50 and p95. StopAsync and ShutdownAsync guard against
 * re-entry with _stopping and _isShuttingDown and raise property notifications so the UI follows
 * those flags. They stop and dispose the pipeline before releasing the local engine, pipeline
 * database and HTTP client.
 */
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using PelreNix.Common;
using PelreNix.Core;
using PelreNix.Storage;

namespace PelreNix.App;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    private void ObserveSpeechLines(IReadOnlyList<OverlayText> lines)
    {
        // Clearing the seen set here means lines already on screen are read once speech is turned
        // back on.
        if (!_speechEnabled || !_speechReader.IsAvailable)
        {
            _visibleSpeechLines.Clear();
            return;
        }

        // Case-insensitive, so "Hello" and "HELLO" count as the same line.
        HashSet<string> current = new(StringComparer.OrdinalIgnoreCase);
        foreach (OverlayText line in lines.Where(item => item.RegionId == _selectedSpeechRegionId))
        {
            string spoken = StripSpeakerLabel(line.SourceText, line.Text);
            // Splitting with an empty separator array splits on any whitespace, so "a  b\n c"
            // becomes "a b c" and reflowed text is not read twice.
            string fingerprint = string.Join(' ', spoken.Split(
                Array.Empty<char>(),
                StringSplitOptions.RemoveEmptyEntries));
            // Add returns false for a repeat, so duplicates within one call and blank lines are
            // skipped.
            if (fingerprint.Length == 0 || !current.Add(fingerprint))
            {
                continue;
            }

            // Only lines missing from the previous call's set are spoken, so a line that stays on
            // screen is read once.
            if (!_visibleSpeechLines.Contains(fingerprint))
            {
                _speechReader.Enqueue(spoken);
            }
        }
        // The set is replaced rather than merged, so a line that disappears and later returns is
        // spoken again.
        _visibleSpeechLines = current;
    }

    /// <summary>
    /// Uses the colon in the source text to find a speaker name, then drops that name and its colon
    /// from the translation. For example, source "Anna: Hello" with translation "Anna: Merhaba"
    /// gives "Merhaba".
    /// </summary>
    private static string StripSpeakerLabel(string source, string translated)
    {
        int separator = source.IndexOf(':');
        // A colon at index 0, or more than 32 characters in, is not treated as a label, and the
        // whole trimmed translation is returned.
        if (separator < 1 || separator > 32)
        {
            return translated.Trim();
        }

        string speaker = source[..separator].Trim();
        string text = translated.Trim();
        // The translation must begin with the same name, ignoring case, and have text after
        // "name:". A bare "Anna:" or a translated name is kept as is.
        if (speaker.Length == 0 || text.Length <= speaker.Length + 1 ||
            !text.StartsWith(speaker, StringComparison.OrdinalIgnoreCase))
        {
            return text;
        }

        string remainder = text[speaker.Length..];
        // Prevents a partial match: with speaker "Anna", "Annabel: ..." leaves remainder "bel..."
        // and is not stripped. Both ASCII and full-width colons count.
        if (remainder.Length == 0 || remainder[0] is not (':' or '：'))
        {
            return text;
        }

        return remainder[1..].Trim();
    }

    private void UpdateLatencyMetrics(PipelineStatus update)
    {
        // A zero or negative value means no measurement, so the last positive OCR time is kept.
        if (update.OcrMs > 0)
        {
            _latestOcrLatencyMs = update.OcrMs;
        }

        if (update.TranslationMs > 0)
        {
            _translationLatencySamples.Enqueue(update.TranslationMs);
            // Bounds the window to HistoryPageSize by dropping the oldest samples.
            while (_translationLatencySamples.Count > HistoryPageSize)
            {
                _translationLatencySamples.Dequeue();
            }
        }

        if (!string.IsNullOrWhiteSpace(update.TranslationRoute))
        {
            TranslationRouteStatus = "Son motor: " + LocalizeTranslationRoute(update.TranslationRoute);
        }

        // Before any translation sample exists, only OCR time is shown. If there is no OCR time
        // either, Latency keeps its previous text.
        if (_translationLatencySamples.Count == 0)
        {
            if (_latestOcrLatencyMs > 0)
            {
                Latency = $"OCR {_latestOcrLatencyMs} ms";
            }

            return;
        }

        // The sort works on a copy so the queue keeps its arrival order for trimming.
        long[] samples = _translationLatencySamples.ToArray();
        Array.Sort(samples);
        // With 10 samples, p50 uses index ceil(5)-1=4 and p95 uses ceil(9.5)-1=9.
        long p50 = samples[PercentileIndex(samples.Length, 0.50)];
        long p95 = samples[PercentileIndex(samples.Length, 0.95)];
        Latency = $"OCR {_latestOcrLatencyMs} · kuyruk+çeviri p50/p95 {p50}/{p95} ms";
    }

    private static string LocalizeTranslationRoute(string route)
    {
        // Known engine names are shortened. Distinct runs after mapping, so repeated engines
        // appear once, and a route like " + " gives "—".
        string[] engines = route
            .Split(" + ", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(value => value switch
            {
                "Google Web MT" => "Google Web",
                "DeepL API Free" => "DeepL Free",
                "DeepL API Developer" => "DeepL Developer",
                "Argos Local EN→TR" => "Argos çevrimdışı",
                "Quadarel oyun sözlüğü" => "Quadarel sözlüğü",
                _ => value
            })
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return engines.Length == 0 ? "—" : string.Join(" + ", engines);
    }

    private static int PercentileIndex(int count, double percentile)
    {
        // Count must be at least 1, because Math.Clamp throws when its max is below its min. With
        // count 1, both percentiles use index 0.
        return Math.Clamp((int)Math.Ceiling(count * percentile) - 1, 0, count - 1);
    }

    private async Task StopAsync()
    {
        // A second call made during a stop returns at once.
        if (_stopping)
        {
            return;
        }

        _stopping = true;
        // Notifies before any awaits so the buttons reflect the stopping state while teardown
        // runs.
        Notify(nameof(CanScanGames));
        Notify(nameof(ToggleButtonText));
        Notify(nameof(CanToggleTranslation));
        Notify(nameof(CanModifyScanRegions));
        try
        {
            // The finally releases the engine, database and HTTP client even when stopping the
            // pipeline throws. The exception still skips the status reset below.
            try
            {
                if (_pipeline is not null)
                {
                    await _pipeline.StopAsync();
                    await _pipeline.DisposeAsync();
                    _pipeline = null;
                }
            }
            finally
            {
                _cachedTranslator = null;
                if (_localTranslationEngine is not null)
                {
                    await _localTranslationEngine.DisposeAsync();
                    _localTranslationEngine = null;
                }

                if (_pipelineDatabase is not null)
                {
                    await _pipelineDatabase.DisposeAsync();
                    _pipelineDatabase = null;
                }

                _translationHttp?.Dispose();
                _translationHttp = null;
            }

            _translationsVisible = false;
            _overlay.Hide();

            Status = "Çeviri durduruldu.";
            Latency = "—";
            TranslationRouteStatus = "Son motor: —";
            _speechReader.Stop();
            // Forgets the seen lines so everything is read fresh after the next start.
            _visibleSpeechLines.Clear();
            Notify(nameof(IsTranslationRunning));
            Notify(nameof(CanToggleTranslation));
            Notify(nameof(CanModifyScanRegions));
            Notify(nameof(CanScanGames));
        }
        finally
        {
            // Runs even on failure, so a later stop can be attempted.
            _stopping = false;
            Notify(nameof(ToggleButtonText));
            Notify(nameof(CanToggleTranslation));
            Notify(nameof(CanModifyScanRegions));
            Notify(nameof(CanScanGames));
        }
    }

    private sealed record GameScanProfile
    {
        /// <summary>
        /// Collections start empty rather than null.
        /// </summary>
        public List<ScanRegion> Regions { get; init; } = new();
        public List<string> IgnoredTexts { get; init; } = new();
        public string? SpeechRegionId { get; init; }
        public string? TranslationProvider { get; init; }
    }

    public async Task ShutdownAsync()
    {
        // Setting the flag and cancelling first lets in-flight work observe shutdown before it is
        // awaited.
        _isShuttingDown = true;
        _shutdownCancellation.Cancel();
        NotifyGameScanState();

        try
        {
            if (_initializationTask is not null)
            {
                // Failures of tracked tasks are ignored so shutdown continues through every step.
                try { await _initializationTask; } catch { }
                _initializationTask = null;
            }
            if (_startTask is not null)
            {
                try { await _startTask; } catch { }
                _startTask = null;
            }

            if (_stopTask is not null)
            {
                try { await _stopTask; } catch { }
                _stopTask = null;
            }

            await StopTrackedAsync();
        }
        finally
        {
            // Runs whether or not stopping failed, so the overlay, speech reader, logger, database
            // and gates are always released.
            _overlay.Close();
            _speechReader.Dispose();
            (_ocrLogger as IDisposable)?.Dispose();
            _ocrLogger = null;
            if (_database is not null)
            {
                await _database.DisposeAsync();
                _database = null;
            }

            // The gates are disposed only after the database awaits have finished.
            _databaseGate.Dispose();
            _profileGate.Dispose();
        }
    }

    /// <summary>
    /// Maps the state by exact name and translates English detail phrases by ordinal substring
    /// replacement, leaving unknown text in English. For example, ("Active", "3 text regions
    /// translated") gives "Aktif · 3 metin bölgesi çevrildi".
    /// </summary>
    private static string LocalizeState(string state, string detail)
    {
        string localizedState = state switch
        {
            "Active" => "Aktif",
            "Watching" => "İzleniyor",
            "Scanning" => "Taranıyor",
            "Recovering" => "Yeniden deneniyor",
            "Paused" => "Beklemede",
            "TargetClosed" => "Hedef kapandı",
            _ => state
        };

        string localizedDetail = detail
            .Replace("Game visible; monitoring text", "Oyun görünür; metin izleniyor", StringComparison.Ordinal)
            .Replace("Waiting for screen text to change", "Ekrandaki yazı değişimi bekleniyor", StringComparison.Ordinal)
            .Replace("No readable text found", "Okunabilir yazı bulunamadı", StringComparison.Ordinal)
            .Replace("Text found; waiting for a complete Turkish translation", "Yazı bulundu; Türkçe çeviri bekleniyor", StringComparison.Ordinal)
            .Replace("text regions translated", "metin bölgesi çevrildi", StringComparison.Ordinal)
            .Replace("Game window is minimized", "Oyun penceresi küçültülmüş", StringComparison.Ordinal)
            .Replace("Game was closed; reopen it or stop translation", "Oyun penceresi kapandı; yeniden aç veya çeviriyi durdur", StringComparison.Ordinal)
            .Replace("Game window is unavailable; waiting to reconnect", "Oyun penceresi kullanılamıyor; yeniden bağlanması bekleniyor", StringComparison.Ordinal)
            .Replace("Return to the game to continue translating", "Çeviriye devam etmek için oyuna dön", StringComparison.Ordinal)
            .Replace("new text regions queued for translation", "yeni metin bölgesi çeviri kuyruğuna alındı", StringComparison.Ordinal)
            .Replace("Translation result ready", "Çeviri hazır", StringComparison.Ordinal)
            .Replace("Translation ready; translation memory is unavailable", "Çeviri hazır; çeviri belleğine erişilemiyor", StringComparison.Ordinal)
            .Replace("Translation ready; history could not be saved", "Çeviri hazır; geçmişe kaydedilemedi", StringComparison.Ordinal)
            .Replace("Some text is still translating…", "Bazı metinler çevriliyor…", StringComparison.Ordinal);

        localizedDetail = localizedDetail
            .Replace("Capture/OCR failed", "Ekran yakalama/OCR hatası", StringComparison.Ordinal)
            .Replace("Translation failed", "Çeviri hatası", StringComparison.Ordinal)
            .Replace(
                "Translation was rejected because it still looks like English",
                "Çeviri İngilizce kaldığı için reddedildi; yeniden deneniyor",
                StringComparison.Ordinal);

        return localizedState + " · " + localizedDetail;
    }

    /// <summary>
    /// Without an argument, CallerMemberName supplies the calling property's name.
    /// </summary>
    private void Notify([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));

    /// <summary>
    /// Raises the command-availability properties together after the shutdown flag changes.
    /// </summary>
    private void NotifyGameScanState()
    {
        Notify(nameof(CanScanGames));
        Notify(nameof(CanChooseSpeechRegion));
        Notify(nameof(CanToggleTranslation));
        Notify(nameof(CanModifyScanRegions));
        Notify(nameof(CanRemoveScanRegion));
        Notify(nameof(CanToggleScanRegion));
    }
}
