/*
 * Loads a game's saved scan profile, refreshes the detected game list, starts the OCR and
 * translation pipeline, and logs pipeline status at a limited rate. LoadScanProfile clears the
 * per-game regions, ignored texts and provider choice, then fills them from a JSON file whose name
 * is a SHA-256 of the game's identity. ScanAsync and StartAsync are guarded by the shared
 * _isScanningGames, _starting, _stopping and _isShuttingDown flags. StartAsync hands the loaded
 * ScanRegions and IgnoredTexts to the pipeline. It builds the OCR engine, database, HTTP client
 * and translator chain, and on any exception disposes whatever it had already built.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using PelreNix.Common;
using PelreNix.Core;
using PelreNix.Core.Detection;
using PelreNix.OCR.Provisioning;
using PelreNix.OCR;
using PelreNix.Storage;

namespace PelreNix.App;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Every per-game field is reset before anything is read, so a null game, a missing file or a
    /// parse failure leaves no regions, no ignored texts and the global translation provider.
    /// </summary>
    private void LoadScanProfile(GameCandidate? game)
    {
        ScanRegions.Clear();
        IgnoredTexts.Clear();
        _ignoredSourceTexts.Clear();
        _selectedSpeechRegionId = null;
        _selectedScanRegion = null;
        _selectedTranslationProvider = _globalTranslationProvider;
        Notify(nameof(SelectedTranslationProvider));
        UpdateTranslationModeSummary();
        if (game is not null)
        {
            // Any exception while reading or parsing is swallowed by the empty catch below,
            // keeping whatever was added before the failure; the speech and selection steps after
            // this block still run.
            try
            {
                string path = GetScanRegionProfilePath(game);
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    // Current profiles are object-shaped with an Enabled flag.
                    // Legacy profiles were a bare normalized rectangle and must
                    // remain usable after the per-game scan architecture upgrade.
                    using var document = System.Text.Json.JsonDocument.Parse(json);
                    // The root shape picks the format: a Regions or regions property means the
                    // current object profile, otherwise the whole text is tried as a single legacy
                    // RelativeRegion.
                    if (document.RootElement.TryGetProperty("Regions", out _) ||
                        document.RootElement.TryGetProperty("regions", out _))
                    {
                        var profile = System.Text.Json.JsonSerializer.Deserialize<GameScanProfile>(json,
                            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (profile is not null)
                        {
                            var loadedRegionIds = new HashSet<string>(StringComparer.Ordinal);
                            // Only the first eight entries are examined, and they are counted
                            // before invalid ones are skipped. Ten entries where the second has
                            // bad bounds yield seven regions, not eight.
                            foreach (var region in (profile.Regions ?? []).Take(8))
                            {
                                if (region is null || !IsValidScanProfileRegion(region.Bounds)) continue;
                                // A blank id becomes a 32-character GUID in "N" form, otherwise it
                                // is trimmed and cut to 64 characters. If that result repeats an
                                // earlier id, even because two long ids share a 64-character
                                // prefix, it is replaced with a new GUID so ids stay unique under
                                // ordinal comparison.
                                string id = string.IsNullOrWhiteSpace(region.Id)
                                    ? Guid.NewGuid().ToString("N") : region.Id.Trim();
                                if (id.Length > 64) id = id[..64];
                                if (!loadedRegionIds.Add(id))
                                {
                                    id = Guid.NewGuid().ToString("N");
                                    loadedRegionIds.Add(id);
                                }
                                // The default name uses the count of regions already added, so an
                                // unnamed region loaded after two others becomes "Alan 3"; names
                                // longer than 48 characters are cut.
                                string name = string.IsNullOrWhiteSpace(region.Name)
                                    ? $"Alan {ScanRegions.Count + 1}" : region.Name.Trim();
                                if (name.Length > 48) name = name[..48];
                                // The record copy keeps the saved bounds and other fields and
                                // replaces only the cleaned id and name.
                                ScanRegions.Add(region with { Id = id, Name = name });
                            }
                            // Duplicates are detected on the cache-normalized form held in
                            // _ignoredSourceTexts, while the visible list keeps the first trimmed
                            // spelling. Entries that normalize to an empty string are dropped.
                            foreach (string ignoredText in (profile.IgnoredTexts ?? []).Where(item => !string.IsNullOrWhiteSpace(item)))
                            {
                                string ignored = TextUtils.NormalizeForCache(ignoredText);
                                if (ignored.Length == 0 || !_ignoredSourceTexts.Add(ignored)) continue;
                                IgnoredTexts.Add(ignoredText.Trim());
                            }
                            // The saved speech region id is taken as-is here and checked against
                            // the loaded regions after this block.
                            _selectedSpeechRegionId = profile.SpeechRegionId;
                            // A profile from another machine/release can name an
                            // extension that is no longer present. Ignore that
                            // stale value rather than letting a per-game choice
                            // break the single fixed-pool architecture.
                            if (profile.TranslationProvider is { } profileProvider && TranslationProviderOptions.Any(option => option.Id == profileProvider))
                            {
                                // The profile's provider replaces the global one only when it
                                // matches an offered option id; otherwise the global value set
                                // above stays.
                                _selectedTranslationProvider = profileProvider;
                                Notify(nameof(SelectedTranslationProvider));
                                UpdateTranslationModeSummary();
                            }
                        }
                    }
                    else if (System.Text.Json.JsonSerializer.Deserialize<RelativeRegion>(json) is { } legacyRegion
                        && IsValidScanProfileRegion(legacyRegion))
                    {
                        ScanRegions.Add(new ScanRegion("legacy", "Alan 1", legacyRegion));
                    }
                }
            }
            catch { }
        }
        // The speech region is the saved id when it names an enabled region, else the first
        // enabled region, else none. A saved id that points at a disabled region moves speech to
        // the first enabled one.
        ScanRegion? speechRegion = ScanRegions.FirstOrDefault(region =>
            region.Enabled && region.Id == _selectedSpeechRegionId)
            ?? ScanRegions.FirstOrDefault(region => region.Enabled);
        _selectedSpeechRegionId = speechRegion?.Id;
        // The editing selection is simply the first region, enabled or not.
        _selectedScanRegion = ScanRegions.FirstOrDefault();
        SelectedIgnoredText = IgnoredTexts.FirstOrDefault();
        // Speech is switched off when SpeechAvailable is false after the reload, so the flag never
        // stays on without a usable region.
        if (_speechEnabled && !SpeechAvailable) _speechEnabled = false;
        // Notifications follow all field updates so bindings read a consistent set of values.
        Notify(nameof(SelectedScanRegion));
        Notify(nameof(SelectedRegionToggleText));
        Notify(nameof(SelectedSpeechRegionId));
        Notify(nameof(SpeechAvailable));
        Notify(nameof(SpeechStatus));
        Notify(nameof(SpeechEnabled));
        Notify(nameof(CanChooseSpeechRegion));
        Notify(nameof(CanRemoveScanRegion));
        Notify(nameof(CanToggleScanRegion));
        Notify(nameof(ScanRegionHint));
    }

    /// <summary>
    /// A region must have finite components, an origin in [0, 1) and a size in (0, 1], with its
    /// right and bottom edges no further than 1 plus a 0.000001 allowance for rounding. X 0.5 with
    /// W 0.5000005 passes, but W 0.6 fails.
    /// </summary>
    private static bool IsValidScanProfileRegion(RelativeRegion region) =>
        double.IsFinite(region.X) && double.IsFinite(region.Y)
        && double.IsFinite(region.W) && double.IsFinite(region.H)
        && region.X >= 0 && region.X < 1 && region.Y >= 0 && region.Y < 1
        && region.W > 0 && region.W <= 1 && region.H > 0 && region.H <= 1
        && region.X + region.W <= 1.000001 && region.Y + region.H <= 1.000001;

    /// <summary>
    /// Manual entries are keyed by their exe path and all others by their Id. The SHA-256 of its
    /// UTF-8 bytes becomes 64 uppercase hex characters, giving a fixed-length file name with no
    /// path characters. The exe path is hashed exactly as stored, so a difference in casing gives a
    /// different profile file.
    /// </summary>
    private static string GetScanRegionProfilePath(GameCandidate game)
    {
        string identity = game.Library.Equals("manual", StringComparison.OrdinalIgnoreCase)
            ? game.ExePath : game.Id;
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(identity)));
        return System.IO.Path.Combine(AppPaths.ProfilesDir, $"scan-{hash}.json");
    }

    /// <summary>
    /// Re-entry is blocked through CanScanGames, and _isScanningGames is cleared in finally on
    /// every exit path so the refresh controls come back.
    /// </summary>
    private async Task ScanAsync()
    {
        if (!CanScanGames) return;
        _isScanningGames = true;
        NotifyGameScanState();
        try
        {
            Status = "Steam ve Epic oyunları taranıyor…";
            // The detector gets the shutdown token, and a shutdown that begins after it returns
            // stops the method before the list is touched.
            var games = (await _detector.ScanAllAsync(_shutdownCancellation.Token)).ToList();
            if (_isShuttingDown) return;
            var previousSelection = SelectedGame;
            Games.Clear();
            foreach (var g in games) Games.Add(g);
            await UpdateGlossaryScopeOptionsAsync(games);
            // The previous selection is kept first by a matching process id and exe path. Failing
            // that, non-manual entries match on Id plus exe path, ignoring case. A manual window
            // entry therefore survives only while its process is still listed.
            GameCandidate? retained = previousSelection is null
                ? null
                : games.FirstOrDefault(game => previousSelection.ProcessId is not null
                      && game.ProcessId == previousSelection.ProcessId
                      && string.Equals(game.ExePath, previousSelection.ExePath,
                          StringComparison.OrdinalIgnoreCase))
                  ?? (previousSelection.Library.Equals("manual", StringComparison.OrdinalIgnoreCase)
                      ? null
                      : games.FirstOrDefault(game => string.Equals(game.Id, previousSelection.Id,
                            StringComparison.OrdinalIgnoreCase) && string.Equals(
                                game.ExePath, previousSelection.ExePath,
                                StringComparison.OrdinalIgnoreCase)));
            // This is true only when the lost selection was a manual window with a process id,
            // which keeps the selection empty instead of jumping to some detected game.
            bool retainedWindowClosed = previousSelection?.ProcessId is not null
                && retained is null && previousSelection.Library.Equals(
                    "manual", StringComparison.OrdinalIgnoreCase);
            SelectedGame = retained ?? (retainedWindowClosed
                ? null : games.FirstOrDefault(static g => g.Library != "manual"));
            Notify(nameof(GameSubline));

            // Status order: a selected game is ready; a closed manual window asks for a new one;
            // games present but none selected asks the user to pick; an empty list asks to open
            // the game and refresh.
            Status = SelectedGame is not null
                ? SelectedGame.Name + " hazır. Çeviriyi başlatabilirsin."
                : retainedWindowClosed
                    ? previousSelection!.Name + " penceresi kapandı; yeni bir pencere seç."
                    : games.Count > 0
                        ? "Desteklenen oyun bulunamadı; listeden bir pencere seç."
                        : "Oyun bulunamadı. Oyunu açıp Yenile'ye bas.";
        }
        catch (OperationCanceledException) when (_isShuttingDown)
        {
            // A cancellation during shutdown leaves Status untouched.
            return;
        }
        catch (OperationCanceledException)
        {
            Status = "Oyun taraması iptal edildi.";
            return;
        }
        catch (Exception ex)
        {
            Status = "Oyun listesi yenilenemedi: " + ex.Message;
            return;
        }
        finally
        {
            _isScanningGames = false;
            NotifyGameScanState();
        }
    }

    /// <summary>
    /// Starting is refused during shutdown, during a game refresh, without a selected game, and
    /// silently while a start, stop or running pipeline is already in progress.
    /// </summary>
    private async Task StartAsync()
    {
        if (_isShuttingDown) return;
        if (_isScanningGames)
        {
            Status = "Oyun listesi yenilenene kadar bekle."; return;
        }
        if (SelectedGame is not { } game)
        {
            Status = "Önce bir oyun penceresi açıp oyunları yenile."; return;
        }
        if (_starting || _stopping || _pipeline?.IsRunning == true) return;
        // The cache scope is stabilized per game inside CachedTranslator. The
        // selected ID remains the cleanup key for the game's source lexicon.
        _translationLatencySamples.Clear();
        // Latency readouts are cleared so the new session does not show numbers from the previous
        // one.
        _latestOcrLatencyMs = 0;
        Latency = "—";
        TranslationRouteStatus = "Son motor: —";
        // The provider is read once so a change made in the UI while startup awaits cannot split
        // this run between two providers.
        string selectedProvider = SelectedTranslationProvider;
        // _starting is set before the first await and cleared only in finally, which keeps the
        // toggle and region-editing bindings disabled for the whole startup.
        _starting = true;
        _targetClosedStatusShown = false;
        Notify(nameof(ToggleButtonText));
        Notify(nameof(CanToggleTranslation));
        Notify(nameof(CanModifyScanRegions));
        Notify(nameof(CanScanGames));
        // This holds the OCR engine only until the pipeline takes it over; the catch disposes it
        // directly only while it is still held here.
        IOcrEngine? unownedOcrEngine = null;
        var startupToken = _shutdownCancellation.Token;
        try
        {
            bool bundledArgosReady = IsBundledArgosReady();
            string? deepLKey = null;
            DeepLApiKeyType? deepLKeyType = null;
            // The DeepL key is read again from the credential vault on every start, and the key
            // flags are refreshed before the free-key check.
            if (selectedProvider == "deepl")
            {
                var storedDeepLApiCredential = WindowsCredentialVault.Read();
                deepLKey = storedDeepLApiCredential?.ApiKey;
                deepLKeyType = storedDeepLApiCredential?.KeyType;
                _deepLApiKeyStored = !string.IsNullOrWhiteSpace(deepLKey);
                _deepLApiKeyType = deepLKeyType;
                _deepLApiKeyAvailable = IsFreeDeepLApiKey(deepLKey, deepLKeyType);
                Notify(nameof(HasDeepLApiKey));
                Notify(nameof(DeepLApiKeyStatus));
                if (!_deepLApiKeyAvailable)
                {
                    CurrentPage = "Settings";
                    PageNotice = _deepLApiKeyStored
                        ? "Kayıtlı anahtar desteklenen ücretsiz biçimde değil. Ücretli anahtar kullanılmadı; Ayarlar'dan uygun ücretsiz anahtarı kaydet veya anahtarsız modu seç."
                        : "Yeni DeepL API Developer ücretsiz UUID anahtarı veya mevcut aboneliklere ait eski :fx anahtarı ekle.";
                    Status = "DeepL için desteklenen ücretsiz plan anahtarı gerekli.";
                    // This early return runs before anything disposable is created, so the catch
                    // has nothing to clean up and finally still resets _starting.
                    return;
                }
                // A Developer key needs the free-plan confirmation, which is consumed by this
                // start and must be given again for the next DeepL start.
                if (deepLKeyType == DeepLApiKeyType.Developer)
                {
                    if (!DeepLDeveloperFreePlanConfirmed)
                    {
                        CurrentPage = "Settings";
                        PageNotice = "Bu oturumda DeepL kullanmadan önce hesapta ücretsiz API Developer planını yeniden doğrula ve onay kutusunu işaretle. UUID biçimi ücretli anahtarlarla aynıdır.";
                        Status = "DeepL ücretsiz plan onayı gerekli.";
                        return;
                    }
                    // Confirmation is intentionally one start only. Changing the
                    // key invalidates it, and the next DeepL start requires a
                    // fresh plan check instead of reusing a stale assumption.
                    DeepLDeveloperFreePlanConfirmed = false;
                }
            }
            Status = "OCR motoru hazırlanıyor…";
            AppPaths.EnsureAll();
            // OCR construction and its first real inference are the expensive
            // part of startup. Cancellation must prevent a half-created session
            // from becoming the pipeline's unowned fallback after shutdown.
            var ocrLogger = _ocrLogger ?? (_ocrLogger = new Serilog.LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.Sink(new LocalRollingLogSink(AppPaths.LogsDir))
                .CreateLogger());
            // Progress<T> posts reports through the context captured when it was created, so a
            // report can arrive after EnsureAsync has returned. This flag stops such a late report
            // from overwriting the later status text.
            int modelProvisioningCompleted = 0;
            var modelProgress = new Progress<double>(fraction =>
            {
                if (Volatile.Read(ref modelProvisioningCompleted) == 0 && !_isShuttingDown)
                    Status = $"PP-OCR modeli indiriliyor · {fraction:P0}";
            });
            ModelStatus ppOcr;
            using (var modelProvisioner = new ModelProvisioner(ocrLogger))
                ppOcr = await modelProvisioner.EnsureAsync(modelProgress, startupToken);
            Volatile.Write(ref modelProvisioningCompleted, 1);
            // Returning here leaves only the cached logger behind, which is kept in a field for
            // reuse.
            if (_isShuttingDown || startupToken.IsCancellationRequested) return;
            if (!ppOcr.Ready)
                PageNotice = $"PP-OCR modeli hazır değil ({ppOcr.Detail}); kullanılabilir Windows OCR veya Tesseract yedeği deneniyor.";
            // Any failure in GPU detection is swallowed and the CPU device is preferred.
            bool hasDiscreteGpu = false;
            try
            {
                hasDiscreteGpu = OperatingSystem.IsWindows() && PelreNix.Common.Hardware.HardwareProbe.GetGpus().Count > 0;
            }
            catch { }
            var preferredOcrDevice = hasDiscreteGpu ? OcrDeviceKind.Gpu : OcrDeviceKind.Cpu;
            // Auto-selection is diagnostic by design. Session creation does not
            // prove either shipped PP-OCR provider can execute; DirectML may
            // accept its limited graph and still report a non-zero HRESULT
            // while this schema-9 PP-OCRv5 model runs.
            var probe = OcrEngineFactory.Create("auto", preferredOcrDevice,
                // The HIGH_PERFORMANCE DXGI alias is repeatable on the same
                // discrete adapter. Do not also request preference-only
                // selection, or ONNX Runtime may bind a second CUDA device.
                OnnxSessionBuilder.CreateDefault(preferredOcrDevice, maxThreads: 2), ocrLogger);
            // With no engine there is nothing to dispose; the probe detail becomes the status and
            // startup ends.
            if (probe.Engine is null)
            {
                Status = probe.Detail; return;
            }
            // These notices replace the earlier one, with priority: model not ready, then a
            // non-PP-OCRv5 engine, then PP-OCRv5 running on its CPU fallback.
            if (!ppOcr.Ready)
                PageNotice = $"PP-OCR modeli hazır değil ({ppOcr.Detail}); {probe.Engine.Name} OCR motoru kullanılacak.";
            else if (!string.Equals(probe.Engine.Name, "PP-OCRv5", StringComparison.OrdinalIgnoreCase))
                PageNotice = "PP-OCRv5 açılamadı; " + probe.Engine.Name + " OCR yedeği kullanılacak.";
            else if (probe.Detail.Contains("CPU fallback", StringComparison.OrdinalIgnoreCase))
                PageNotice = "GPU OCR kullanılamadı; PP-OCRv5 CPU yedeği etkin.";
            unownedOcrEngine = probe.Engine;
            // The database is stored in the field at once so the catch can dispose it if the next
            // cancellation check throws.
            var db = await Database.OpenAsync(ct: startupToken);
            _pipelineDatabase = db;
            startupToken.ThrowIfCancellationRequested();
            var translationCache = new TranslationCacheStore(db);
            // Cache pruning failures only set a notice; a cancellation caused by the startup token
            // is rethrown and handled as a startup failure.
            try
            {
                await translationCache.PruneAsync(game.Id,
                    180, MaxGlossaryEntries, startupToken);
            }
            catch (OperationCanceledException) when (startupToken.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                PageNotice = "Önbellek bakımı tamamlanamadı; çeviri devam edecek. " + ex.Message;
            }
            // One HttpClient serves all online engines, with a 12-second timeout and a 1 MiB
            // response buffer limit; the catch disposes it if startup fails later.
            _translationHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(12), MaxResponseContentBufferSize = 1024 * 1024 };
            var mymemory = new MyMemoryTranslationEngine(_translationHttp);
            // Local is the fail-closed backup everywhere; it is not freshness
            // fallback because an old frame should disappear during async OCR.
            string argosRoot = Path.Combine(AppContext.BaseDirectory, "argos");
            // The Argos paths point under the application directory, and the engine is created
            // only when the earlier readiness check passed.
            string argosPython = Path.Combine(argosRoot, "python", "python.exe");
            string argosScript = Path.Combine(argosRoot, "argos_server.py");
            string argosModels = Path.Combine(argosRoot, "py");
            _localTranslationEngine = bundledArgosReady
                ? new ArgosLocalTranslationEngine(argosPython, argosScript, argosModels)
                : null;
            // The local backup is the game lexicon alone, or Argos backed by the lexicon through
            // ResilientTranslationEngine.
            ITranslationEngine localBackup = _localTranslationEngine is null
                ? new GameLexiconTranslationEngine()
                : new ResilientTranslationEngine(_localTranslationEngine, new GameLexiconTranslationEngine());
            // Every provider is wrapped in SmartGameTranslationEngine. Offline uses the local
            // backup directly, DeepL puts it behind the DeepL engine, and the default route tries
            // Google web, then MyMemory, then the local backup.
            ITranslationEngine baseEngine;
            if (selectedProvider == "offline")
            {
                baseEngine = new SmartGameTranslationEngine(localBackup);
                TranslationMode = _localTranslationEngine is null
                    ? "Çevrimdışı · sınırlı oyun sözlüğü"
                    : "Tamamen çevrimdışı · Argos EN→TR modeli";
                if (_localTranslationEngine is null)
                    PageNotice = "Argos modeli bu pakette yok; çeviri çevrimdışı oyun sözlüğündeki terimlerle sınırlı kalacak.";
            }
            else if (selectedProvider == "deepl")
            {
                // The key and its type come from the vault read above, and this branch is reached
                // only after that read passed the free-key check.
                var deepl = new DeepLTranslationEngine(_translationHttp, deepLKey!, deepLKeyType!.Value);
                baseEngine = new SmartGameTranslationEngine(new LongTextTranslationEngine(
                    new ResilientTranslationEngine(deepl, localBackup), 12288));
                TranslationMode = deepl.Name + " · bağlantı hatasında " + (_localTranslationEngine is null ? "sınırlı oyun sözlüğü yedeği" : "Argos yerel yedeği");
            }
            else
            {
                baseEngine = new SmartGameTranslationEngine(new LongTextTranslationEngine(
                    new AutomaticFreeTranslationEngine(new GoogleWebTranslationEngine(_translationHttp), mymemory, localBackup), 450));
                TranslationMode = _localTranslationEngine is null
                    ? "Ücretsiz oyun sözlüğü · Google web öncelikli · MyMemory yedeği · kısa çevrimdışı yedek"
                    : "Ücretsiz oyun sözlüğü · Google web öncelikli · MyMemory ve Argos yedeği";
            }
            // The cache, glossaries and corrections wrap the whole engine chain, and the provider
            // id is passed along with them.
            _cachedTranslator = new CachedTranslator(baseEngine, translationCache,
                new GlossaryStore(db), selectedProvider,
                new GameCorrectionStore(db), new GameGlossaryStore(db));
            // HistoryStore gets a lambda instead of a value, so it can read the current
            // HistoryEnabled setting whenever it calls it.
            _pipeline = new GameTranslationPipeline(unownedOcrEngine, _cachedTranslator, new HistoryStore(db, () => HistoryEnabled));
            // Ownership of the OCR engine has passed to the pipeline, so the catch must dispose
            // the pipeline and not the engine.
            unownedOcrEngine = null;
            _pipeline.TranslationReady += lines =>
            {
                // The revision is taken on the raising thread, and the dispatcher callback drops
                // itself when a newer batch has been issued. With batches 5 and 6 queued, batch 5
                // finds the counter at 6 and is skipped.
                long displayedRevision = Interlocked.Increment(ref _translationUiRevision);
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (displayedRevision != Volatile.Read(ref _translationUiRevision)) return;
                    // OCR and translation are asynchronous. Speech therefore
                    // follows the text currently shown, not the raw revision
                    // that may still be waiting in the translation cache.
                    if (displayedRevision > _lastSpeechRevision)
                    {
                        // Speech follows each displayed revision at most once.
                        _lastSpeechRevision = displayedRevision;
                        ObserveSpeechLines(lines);
                    }
                    _translationsVisible = lines.Count > 0;
                    _lastVisibleLines = lines;
                    if (lines.Count > 0) _overlay.ShowLines(lines);
                    else _overlay.HideLines();
                });
            };
            // Status updates are marshalled to the UI thread, where they are logged, localized and
            // turned into latency figures before the bindings are refreshed.
            _pipeline.StatusChanged += update => Application.Current.Dispatcher.BeginInvoke(() =>
            {
                LogPipelineStatus(update);

                Status = LocalizeState(update.State, update.Detail);
                UpdateLatencyMetrics(update);
                Notify(nameof(IsTranslationRunning));
                Notify(nameof(ToggleButtonText));
                Notify(nameof(CanToggleTranslation));
                Notify(nameof(CanModifyScanRegions));
                Notify(nameof(CanScanGames));
                // Quadarel does not track the game window. A full-screen overlay
                // hides text entirely when the target is alt-tabbed away, so a
                // target disappearance is surfaced and translation is paused
                // instead of silently leaving the overlay on top of the desktop.
                if (update.State == "TargetClosed")
                {
                    // Only the first TargetClosed in a row stops speech and shows the message; any
                    // other state, or a new start, re-arms it.
                    if (!_targetClosedStatusShown)
                    {
                        _targetClosedStatusShown = true;
                        _translationsVisible = false;
                        _speechReader.Stop();
                        _visibleSpeechLines.Clear();
                        _overlay.ShowStatus("Quadarel · oyun penceresi kapandı; yeniden aç veya çeviriyi durdur");
                    }
                    return;
                }
                _targetClosedStatusShown = false;
                // A pause hides the lines but leaves the overlay itself shown.
                if (update.State == "Paused")
                {
                    _translationsVisible = false;
                    _overlay.HideLines();
                    return;
                }
                // The activity text appears only while no translated lines are visible, so it
                // never covers a translation.
                if (!_translationsVisible && update.State is "Watching" or "Scanning" or "Recovering")
                    _overlay.ShowStatus("Quadarel aktif · " + update.Detail);
            });
            string ocrAccelerator = probe.Engine.Device == OcrDeviceKind.Gpu ? "GPU" : "CPU";
            _overlay.Show();
            _overlay.ShowStatus("Quadarel aktif · OCR " + ocrAccelerator + " hızlandırması");
            // The regions are passed as an array copy and IgnoredTexts as the collection itself. A
            // false result means the pipeline waits for the game window to gain focus.
            bool pipelineStarted = _pipeline.Start(game,
                ScanRegions.ToArray(), IgnoredTexts);
            if (!pipelineStarted)
            {
                Status = "Çeviri hazır · devam etmek için seçili oyun penceresine tıkla.";
                _overlay.ShowStatus("Quadarel hazır · devam etmek için oyun penceresine dön");
            }
            else Status = "Çeviri aktif · OCR " + ocrAccelerator + " kullanılıyor.";
            // Comparing with false lets a null value pass without a warning.
            if (_overlay.CaptureExclusionRequestSucceeded == false)
            {
                _ocrLogger?.Warning(
                    "Windows display affinity request failed for the translation overlay (Win32 error {ErrorCode}); OCR may see the overlay itself.",
                    _overlay.CaptureExclusionLastError);
                PageNotice =
                    "Windows ekran yakalama yalıtımı kurulamadı. Tekrarlanan yazılar görürsen önce uygulamayı yeniden başlat.";
            }
            Notify(nameof(IsTranslationRunning));
            Notify(nameof(ToggleButtonText));
            Notify(nameof(CanToggleTranslation));
            Notify(nameof(CanModifyScanRegions));
            Notify(nameof(CanScanGames));

            // Do not restore the window immediately. Return the overlay to the
            // previous game window first, otherwise the restored app might
            // become foreground and the overlay would correctly stay hidden.
            if (pipelineStarted && Application.Current.MainWindow is { } window) window.WindowState = WindowState.Minimized;
        }
        catch (Exception ex)
        {
            // Cleanup undoes startup: overlay, then pipeline or the bare OCR engine, database,
            // Argos engine and HTTP client. Each disposal error is swallowed so the next step
            // still runs.
            _overlay.Hide();
            _translationsVisible = false;
            _lastVisibleLines = [];
            if (_pipeline is not null)
            {
                try { await _pipeline.DisposeAsync(); }
                catch { }
                _pipeline = null;
            }
            else if (unownedOcrEngine is not null)
            {
                try { await unownedOcrEngine.DisposeAsync(); }
                catch { }
            }
            _cachedTranslator = null;
            if (_pipelineDatabase is not null)
            {
                try { await _pipelineDatabase.DisposeAsync(); }
                catch { }
                _pipelineDatabase = null;
            }
            if (_localTranslationEngine is not null)
            {
                try { await _localTranslationEngine.DisposeAsync(); } catch { }
                _localTranslationEngine = null;
            }
            _translationHttp?.Dispose();
            _translationHttp = null;
            // The user may press Quit while hardware probing or DB open is in
            // flight. Preserve the clean shutdown; cancellation is not an error.
            if (!_isShuttingDown)
            {
                // When shutdown caused the failure, no error is shown and the window is not
                // brought back.
                Status = "Başlatılamadı: " + ex.Message;
                if (Application.Current.MainWindow is { } window)
                {
                    window.WindowState = WindowState.Normal;
                    window.Activate();
                }
            }
        }
        finally
        {
            // This reset runs on every exit, including the early returns, so the start controls
            // are always re-enabled.
            _starting = false;
            Notify(nameof(ToggleButtonText));
            Notify(nameof(CanToggleTranslation));
            Notify(nameof(CanModifyScanRegions));
            Notify(nameof(CanScanGames));
        }
    }


    /// <summary>
    /// Logging happens for the first update, when at least 10 seconds have passed, or when State,
    /// ReasonCode or QueuedCount changed and at least one second has passed. A state change 0.4
    /// seconds after the last log is dropped, but the next update still differs from the last
    /// logged one and is written once the second has passed.
    /// </summary>
    private void LogPipelineStatus(PipelineStatus update)
    {
        var now = DateTime.UtcNow;
        bool changed = _lastLoggedPipelineStatus is null
            || _lastLoggedPipelineStatus.State != update.State
            || _lastLoggedPipelineStatus.ReasonCode != update.ReasonCode
            || _lastLoggedPipelineStatus.QueuedCount != update.QueuedCount;
        var elapsed = now - _lastPipelineStatusLogAt;
        if (_lastLoggedPipelineStatus is not null && elapsed < TimeSpan.FromSeconds(10)
            && (!changed || elapsed < TimeSpan.FromSeconds(1))) return;

        _ocrLogger?.Information(
            "Pipeline status {State}; reason {ReasonCode}; enqueued {QueuedCount}; capture {CaptureMs} ms; OCR {OcrMs} ms; queue wait {QueueWaitMs} ms; route {TranslationRoute} {EngineMs} ms; cache {FromCache}; translation memory available {CacheAvailable}; end-to-end {TranslationMs} ms; confidence {Confidence:P0}",
            update.State, update.ReasonCode, update.QueuedCount, update.CaptureMs,
            update.OcrMs, update.QueueWaitMs, update.TranslationRoute, update.EngineMs, update.FromCache,
            update.CacheAvailable, update.TranslationMs, update.Confidence);
        _lastLoggedPipelineStatus = update;
        _lastPipelineStatusLogAt = now;
    }
}
