/*
 * Exports the glossary, a diagnostic report and settings backups, and restores backups into the
 * view model's live state. It saves the history-privacy and overlay-readability preferences,
 * dismisses the welcome panel, and starts or stops translation so that overlapping requests reuse
 * one task. It also manages the selected game's scan regions. Each region change follows the same
 * order: update ScanRegions and _selectedSpeechRegionId, raise notifications for the dependent
 * properties, pass a copy of the regions to _pipeline, then write the per-game profile under
 * _profileGate.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Speech.Synthesis;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using PelreNix.Common;
using PelreNix.Core;
using PelreNix.Storage;

namespace PelreNix.App;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    private async Task ExportGlossaryAsync()
    {
        // The scope is read once, before the dialog and the awaits, so the whole export uses the
        // same scope even if the selection changes in the meantime.
        var scope = SelectedGlossaryScope;
        var dialog = new SaveFileDialog
        {
            Title = "Quadarel sözlüğünü dışa aktar",
            Filter = "Quadarel sözlüğü (*.json)|*.json",
            FileName = "quadarel-sozluk.json",
            DefaultExt = ".json",
            AddExtension = true
        };
        // Cancelling the dialog returns before the database is opened.
        if (dialog.ShowDialog() != true) return;
        var database = await GetDatabaseAsync();
        // A null GameId means the shared glossary. Otherwise the game-specific store is queried
        // with that id.
        var entries = scope.GameId is null ? await new GlossaryStore(database).GetAllAsync() : await new GameGlossaryStore(database).GetAllAsync(scope.GameId);
        // The anonymous type's lowercase property names become the JSON keys, so renaming them
        // changes the file format.
        var rows = entries.Select(entry => new { source = entry.Source, target = entry.Target, force = entry.Force, category = entry.Category });
        // For the shared glossary, scopeKind is "global" and gameId and gameName are serialized as
        // null. For a game scope, both carry the selected scope's values.
        var json = JsonSerializer.Serialize(new { format = "quadarel-glossary/2", scopeKind = scope.GameId is null ? "global" : "game", gameId = scope.GameId, gameName = scope.GameId is null ? null : scope.Name, entries = rows }, new JsonSerializerOptions { WriteIndented = true });
        // There is no try block here, so a database or write failure propagates to the caller.
        await File.WriteAllTextAsync(dialog.FileName, json, Encoding.UTF8);
        PageNotice = scope.GameId is null ? "Ortak sözlük yedeği kaydedildi." : $"{scope.Name} oyun sözlüğü yedeği kaydedildi.";
    }
    private void OpenDataFolder()
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists. Calling it first means
            // explorer opens an existing folder even on a fresh install.
            Directory.CreateDirectory(AppPaths.DataDir);
            // The returned Process is discarded. Any start failure lands in the catch and is shown
            // to the user.
            _ = Process.Start(new ProcessStartInfo("explorer.exe", AppPaths.DataDir) { UseShellExecute = true });
        }
        catch (Exception ex) { PageNotice = "Veri klasörü açılamadı: " + ex.Message; }
    }

    // ---------- Yardım & gizlilik ----------

    /// <summary>Writes a plain-text diagnostic report (environment facts only — no OCR
    /// text or game titles) so a user asking "why isn't it working" has something
    /// actionable to attach, instead of a screenshot of a dead toggle.</summary>
    private async Task ExportDiagnosticsAsync()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Tanılama raporunu kaydet",
            Filter = "Metin dosyası (*.txt)|*.txt",
            FileName = "quadarel-tanilama.txt",
            DefaultExt = ".txt",
            AddExtension = true
        };
        if (dialog.ShowDialog() != true) return;
        // Each argument becomes one line of the report. A retention of 0 prints as unlimited. The
        // capture-exclusion result is three-state: null means not yet attempted, true means
        // success, false means failure. The Win32 error code is printed only when the result is
        // false, with a fallback text when no code was recorded.
        var report = string.Join(Environment.NewLine,
            "PelreNix tanılama raporu",
            "Sürüm: " + AppVersion,
            "İşletim sistemi: " + Environment.OSVersion.VersionString,
            ".NET çalışma zamanı: " + Environment.Version?.ToString(),
            "Kısayol: " + HotkeyStatus,
            "Çeviri yolu: " + TranslationMode,
            "OCR: " + OcrModelStatus,
            "Çevrimdışı motor: " + OfflineEngineStatus,
            "Anlık OCR/çeviri gecikmesi: " + Latency,
            "Çeviri geçmişi: " + (HistoryEnabled ? "açık" : "kapalı"),
            "Geçmiş saklama süresi: " + (_historyRetentionDays == 0 ? "sınırsız" : _historyRetentionDays + " gün"),
            "Önbellek kayıt sayısı: " + CacheCountText,
            $"Oyun üstü yazı ölçeği: {_overlayTextScale:P0}; yüksek karşıtlık: {(_overlayHighContrast ? "açık" : "kapalı")}",
            "Windows katman yakalama dışı bırakma isteği: "
                + (_overlay.CaptureExclusionRequestSucceeded is { } exclusionRequested
                    ? (exclusionRequested ? "API çağrısı başarılı" : "API çağrısı başarısız")
                    : "henüz denenmedi"),
            "Windows yakalama dışı bırakma Win32 hata kodu: "
                + (_overlay.CaptureExclusionRequestSucceeded != false
                    ? "yok"
                    : (_overlay.CaptureExclusionLastError?.ToString(CultureInfo.InvariantCulture) ?? "bilinmiyor")),
            "Teknik OCR günlükleri: son 7 gün, yerel uygulama veri klasörü",
            "Veri deposu: %LOCALAPPDATA%\\PelreNix\\quadarel.db",
            "Rapor; oyun adları, oyun metni, çeviri satırları veya kimlik bilgisi içermez.");
        // The path comes from the dialog. Write failures are not caught here.
        await File.WriteAllTextAsync(dialog.FileName, report, Encoding.UTF8);
        PageNotice = "Tanılama raporu kaydedildi.";
    }
    /// <summary>
    /// applyRetention decides whether old history is pruned right away or only the preference is
    /// stored.
    /// </summary>
    private async Task SaveHistoryPrivacySettingsAsync(bool applyRetention)
    {
        // Nothing is written until _settingsInitialized is set, so values assigned while settings
        // are still loading do not overwrite stored ones.
        if (!_settingsInitialized) return;
        try
        {
            var database = await GetDatabaseAsync();
            // Values are stored as JSON text, for example true becomes "true" and 30 becomes "30".
            // ApplyRestoredSettingsAsync deserializes them back with the same keys.
            var values = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["history_enabled"] = JsonSerializer.Serialize(_historyEnabled),
                ["history_retention_days"] = JsonSerializer.Serialize(_historyRetentionDays)
            };
            await new SettingsStore(database).SetManyAsync(values);
            // Pruning runs only when requested and the retention is positive, since 0 means
            // unlimited. For 30 days, rows older than UtcNow minus 30 days are deleted and the
            // count is returned.
            var removed = applyRetention && _historyRetentionDays > 0
                ? await new HistoryStore(database).DeleteOlderThanAsync(DateTime.UtcNow.AddDays(-_historyRetentionDays))
                : 0;
            // The overview is refreshed after the write so counts reflect any pruned rows.
            await RefreshOverviewAsync();
            // A removal count takes priority in the message. Otherwise the text depends on whether
            // history is now enabled.
            PageNotice = removed > 0
                ? $"Geçmiş ayarı kaydedildi; {removed:N0} eski kayıt temizlendi."
                : _historyEnabled
                    ? "Geçmiş tercihi kaydedildi. Yeni çeviriler geçmişe eklenir."
                    : "Geçmiş tercihi kaydedildi. Yeni çeviriler geçmişe eklenmeyecek; mevcut geçmiş ve önbellek korundu.";
        }
        catch (Exception ex)
        {
            PageNotice = "Gizlilik tercihi kaydedilemedi: " + ex.Message;
        }
    }
    private async Task SaveAccessibilitySettingsAsync()
    {
        // This uses the same initialization guard as the history settings. Only persistence
        // happens here; the overlay itself is not reconfigured.
        if (!_settingsInitialized) return;
        try
        {
            var database = await GetDatabaseAsync();
            var values = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["overlay_text_scale"] = JsonSerializer.Serialize(_overlayTextScale),
                ["overlay_high_contrast"] = JsonSerializer.Serialize(_overlayHighContrast)
            };
            await new SettingsStore(database).SetManyAsync(values);
        }
        catch (Exception ex)
        {
            PageNotice = "Ekran okunabilirliği tercihi kaydedilemedi: " + ex.Message;
        }
    }
    private async Task DismissWelcomeAsync()
    {
        // The panel is hidden optimistically before the write. If the write fails, the catch
        // restores the flag and the panel reappears.
        _welcomeCompleted = true;
        Notify(nameof(IsWelcomePanelVisible));
        try
        {
            var database = await GetDatabaseAsync();
            await new SettingsStore(database).SetAsync("welcome_completed", JsonSerializer.Serialize(true));
        }
        catch (Exception ex)
        {
            _welcomeCompleted = false;
            Notify(nameof(IsWelcomePanelVisible));
            PageNotice = "Başlangıç rehberi tercihi kaydedilemedi: " + ex.Message;
        }
    }
    private async Task ExportSettingsBackupAsync()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Ayar ve oyun profili yedeğini kaydet",
            Filter = "Quadarel yedeği (*.yulabackup.json)|*.yulabackup.json|JSON dosyası (*.json)|*.json",
            FileName = "quadarel-ayar-ve-oyun-profili-yedegi.yulabackup.json",
            DefaultExt = ".yulabackup.json",
            AddExtension = true
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var path = dialog.FileName;
            var database = await GetDatabaseAsync();
            // The service receives the chosen path and the open database. The notice that follows
            // says the DeepL key is not included in the backup.
            await SettingsBackupService.ExportAsync(path, database);
            PageNotice = "Ayarlar ve oyun profilleri yedeklendi. DeepL anahtarı güvenlik nedeniyle yedeğe alınmadı.";
        }
        catch (Exception ex) { PageNotice = "Yedek oluşturulamadı: " + ex.Message; }
    }
    private async Task ImportSettingsBackupAsync()
    {
        // A restore is refused while a start or stop is in progress or translation is running,
        // because restoring reloads the scan profile and re-registers the hotkey.
        if (_starting || _stopping || IsTranslationRunning)
        {
            PageNotice = "Ayarları geri yüklemeden önce canlı çeviriyi durdur.";
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = "Quadarel ayar yedeğini seç",
            Filter = "Quadarel yedeği (*.yulabackup.json;*.json)|*.yulabackup.json;*.json|Tüm dosyalar (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog() != true) return;
        // The default button is No, and any result other than Yes aborts before the file is read.
        if (MessageBox.Show("Yedekte bulunan uygulama tercihleri ve aynı adlı oyun tarama profilleri geri yüklenecek. Mevcut geçmiş, sözlük ve DeepL anahtarı değiştirilmez. Devam edilsin mi?", "Ayar yedeğini geri yükle", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // The catches go from most specific to most general: a validation failure, then malformed
        // JSON, then any other error.
        try
        {
            var path = dialog.FileName;
            var database = await GetDatabaseAsync();
            // The service's returned count is shown to the user. ApplyRestoredSettingsAsync then
            // re-reads the store into the live fields.
            var restored = await SettingsBackupService.ImportAsync(path, database);
            await ApplyRestoredSettingsAsync();
            PageNotice = $"Yedekten {restored:N0} ayar ve oyun profili geri yüklendi. DeepL anahtarı güvenlik nedeniyle yedeğe alınmaz.";
        }
        catch (InvalidDataException ex) { PageNotice = "Yedek dosyası doğrulanamadı: " + ex.Message; }
        catch (JsonException) { PageNotice = "Yedek dosyası hasarlı veya desteklenmeyen biçimde."; }
        catch (Exception ex) { PageNotice = "Yedek geri yüklenemedi: " + ex.Message; }
    }
    private async Task ApplyRestoredSettingsAsync()
    {
        var database = await GetDatabaseAsync();
        var store = new SettingsStore(database);
        // Each key is read independently. A missing key leaves the current value untouched.
        var rawHotkey = await store.GetAsync("global_hotkey");
        if (rawHotkey is not null)
        {
            var hotkey = JsonSerializer.Deserialize<string>(rawHotkey);
            // A restored hotkey is accepted only if it appears in HotkeyOptions. It is assigned
            // through the property so its setter logic runs.
            if (hotkey is not null && HotkeyOptions.Contains(hotkey)) SelectedHotkey = hotkey;
        }
        var rawProvider = await store.GetAsync("translation_provider");
        if (rawProvider is not null)
        {
            var provider = JsonSerializer.Deserialize<string>(rawProvider);
            if (provider is not null && TranslationProviderOptions.Any(option => option.Id == provider))
            {
                // Both the global and the selected provider fields are set directly, bypassing the
                // setter. That is why the notification and summary update are done manually.
                _globalTranslationProvider = provider;
                _selectedTranslationProvider = provider;
                Notify(nameof(SelectedTranslationProvider));
                UpdateTranslationModeSummary();
            }
        }
        var rawSpeech = await store.GetAsync("speech_enabled");
        // Speech stays off when SpeechAvailable is false, whatever the backup says.
        if (rawSpeech is not null) _speechEnabled = JsonSerializer.Deserialize<bool>(rawSpeech) && SpeechAvailable;
        var rawHistory = await store.GetAsync("history_enabled");
        if (rawHistory is not null) _historyEnabled = JsonSerializer.Deserialize<bool>(rawHistory);
        var rawRetention = await store.GetAsync("history_retention_days");
        if (rawRetention is not null)
        {
            var retentionDays = JsonSerializer.Deserialize<int>(rawRetention);
            // Any value other than 0, 30, 90 or 365 falls back to 0. For example, 45 becomes 0,
            // which means unlimited.
            _historyRetentionDays = retentionDays is 0 or 30 or 90 or 365 ? retentionDays : 0;
        }
        var rawOverlayScale = await store.GetAsync("overlay_text_scale");
        if (rawOverlayScale is not null)
        {
            var scale = JsonSerializer.Deserialize<double>(rawOverlayScale);
            // A scale is kept only if it is within 0.001 of one of the OverlayScaleOptions values.
            // Otherwise 1.0 is used.
            _overlayTextScale = OverlayScaleOptions.Any(option => Math.Abs(option.Value - scale) < 0.001) ? scale : 1.0;
        }
        var rawOverlayContrast = await store.GetAsync("overlay_high_contrast");
        if (rawOverlayContrast is not null) _overlayHighContrast = JsonSerializer.Deserialize<bool>(rawOverlayContrast);
        // The fields above were assigned directly, so the bindings are notified here in one batch.
        Notify(nameof(SpeechEnabled));
        Notify(nameof(SpeechStatus));
        Notify(nameof(HistoryEnabled));
        Notify(nameof(HistoryRetentionDays));
        Notify(nameof(OverlayTextScale));
        Notify(nameof(OverlayHighContrast));
        // The overlay is reconfigured with the restored scale and contrast so the change shows
        // without a restart.
        _overlay.ConfigureAccessibility(_overlayTextScale, _overlayHighContrast);
        // A positive restored retention prunes history immediately, the same way a saved
        // preference does.
        if (_historyRetentionDays > 0)
        {
            var historyDatabase = await GetDatabaseAsync();
            await new HistoryStore(historyDatabase).DeleteOlderThanAsync(DateTime.UtcNow.AddDays(-_historyRetentionDays));
        }
        // The current game's profile is reloaded so a restored profile with the same name takes
        // effect now.
        if (SelectedGame is not null) LoadScanProfile(SelectedGame);
        UpdateTranslationModeSummary();
        RequestHotkeyRegistration();
        await RefreshOverviewAsync();
    }
    private async Task ToggleAsync()
    {
        // When _pipeline is null or not running, a start is requested.
        if (_pipeline?.IsRunning == true) await StopTrackedAsync();
        else await StartTrackedAsync();
    }
    /// <summary>
    /// A start that is still in progress is returned as it is, so repeated toggles do not launch a
    /// second StartAsync. A completed task is replaced by a new one.
    /// </summary>
    private Task StartTrackedAsync()
    {
        var task = _startTask;
        if (task is not null && !task.IsCompleted) return _startTask!;
        var newTask = StartAsync();
        _startTask = newTask;
        return newTask;
    }
    /// <summary>
    /// This mirrors StartTrackedAsync for stopping: an unfinished stop task is reused.
    /// </summary>
    private Task StopTrackedAsync()
    {
        var task = _stopTask;
        if (task is not null && !task.IsCompleted) return _stopTask!;
        var newTask = StopAsync();
        _stopTask = newTask;
        return newTask;
    }
    /// <summary>
    /// The match ignores case. An unknown library name is returned unchanged, with its original
    /// casing.
    /// </summary>
    private static string LibraryName(string library) => library.ToLowerInvariant() switch
    {
        "steam" => "Steam",
        "epic" => "Epic Games",
        "manual" => "Seçilen pencere",
        _ => library
    };

    // ---------- Tarama alanı yönetimi ----------
    private async Task SelectRegionAsync()
    {
        // Regions cannot change while the game list is being refreshed.
        if (_isScanningGames) { Status = "Oyun listesi yenilenirken tarama alanı değiştirilemez."; return; }
        // Each game can have at most eight regions.
        if (ScanRegions.Count >= 8) { Status = "Bu oyun için en fazla sekiz tarama alanı eklenebilir."; return; }
        // A null ProcessId, whether from no selected game or a game without a process, stops here.
        var pid = SelectedGame?.ProcessId;
        if (pid is null) { Status = "Alan seçmek için çalışan bir oyun penceresi seç."; return; }
        try
        {
            // GetProcessById throws if the process has exited. The outer catch turns that into a
            // status message.
            using var process = Process.GetProcessById(pid.Value);
            var hwnd = WindowHandleResolver.Find(process, null);
            // A zero handle or unreadable bounds both end with the same message asking the user to
            // make the game visible.
            if (hwnd == IntPtr.Zero || !ScreenRegionSelectorWindow.TryGetWindowBounds(hwnd, out var left, out var top, out var width, out var height))
            {
                Status = "Oyun penceresinin alanı okunamadı. Oyunu görünür yapıp tekrar dene.";
                return;
            }
            // The selector is sized to the game window's bounds.
            var selector = new ScreenRegionSelectorWindow(left, top, width, height);
            // An owner is set only when the main window is visible and not minimized.
            if (Application.Current.MainWindow is { IsVisible: true, WindowState: not WindowState.Minimized } owner) selector.Owner = owner;
            // Cancelling, or closing without a region, leaves the list unchanged.
            if (selector.ShowDialog() != true || selector.Region is not { } region) return;
            // The Id is a 32-character GUID, which is the real key. The name only counts regions,
            // so with two existing regions the new one is named "Alan 3".
            var selected = new ScanRegion(Guid.NewGuid().ToString("N"), $"Alan {ScanRegions.Count + 1}", region, true);
            ScanRegions.Add(selected);
            SelectedScanRegion = selected;
            // The first region added becomes the speech region when none is set.
            if (string.IsNullOrWhiteSpace(_selectedSpeechRegionId)) _selectedSpeechRegionId = selected.Id;
            Notify(nameof(SelectedSpeechRegionId));
            Notify(nameof(ScanRegionHint));
            Notify(nameof(SpeechAvailable));
            Notify(nameof(SpeechStatus));
            Notify(nameof(CanChooseSpeechRegion));
            // The profile is saved before the pipeline receives a copy of the list. A save failure
            // skips the pipeline update and is reported by the catch.
            await SaveScanProfileAsync(SelectedGame);
            _pipeline?.SetScanRegions(ScanRegions.ToArray());
            // After the modal selector closes, the pipeline is told to resume its target window.
            _pipeline?.ResumeTargetWindow();
            Status = $"{selected.Name} eklendi. İstersen Ctrl+Alt+F ile başka alan da çiz.";
        }
        catch (Exception ex) { Status = "Alan seçimi açılamadı: " + ex.Message; }
    }
    /// <summary>
    /// An empty region list means the whole game window is scanned.
    /// </summary>
    private async Task UseFullWindowAsync()
    {
        if (_isScanningGames) { Status = "Oyun listesi yenilenirken tarama alanı değiştirilemez."; return; }
        // Unlike adding or removing a region, this is refused while translation runs.
        if (_pipeline?.IsRunning == true) { Status = "Tarama alanını değiştirmek için önce çeviriyi durdur."; return; }
        // The game is captured before any change, so the save goes to the same game even if the
        // selection moves during the await.
        var game = SelectedGame;
        ScanRegions.Clear();
        SelectedScanRegion = null;
        _selectedSpeechRegionId = null;
        // With no region left, speech is switched off through its property so its setter logic
        // runs.
        if (_speechEnabled) SpeechEnabled = false;
        Notify(nameof(SelectedSpeechRegionId));
        Notify(nameof(SpeechAvailable));
        Notify(nameof(SpeechStatus));
        Notify(nameof(CanChooseSpeechRegion));
        Notify(nameof(ScanRegionHint));
        _pipeline?.SetScanRegions([]);
        await SaveScanProfileAsync(game);
        Status = "Tüm oyun penceresi taranacak; seçili alanlar temizlendi.";
    }
    private async Task RemoveSelectedScanRegionAsync()
    {
        if (_isScanningGames) { Status = "Oyun listesi yenilenirken tarama alanı değiştirilemez."; return; }
        if (SelectedScanRegion is null) return;
        var removed = SelectedScanRegion;
        ScanRegions.Remove(removed);
        // The selection moves to the first remaining region, or to null when the list is empty.
        SelectedScanRegion = ScanRegions.FirstOrDefault();
        if (_selectedSpeechRegionId == removed.Id)
        {
            // If the removed region was the speech region, speech moves to the first enabled
            // region. If none is left, speech is switched off.
            _selectedSpeechRegionId = ScanRegions.FirstOrDefault(region => region.Enabled)?.Id;
            if (_speechEnabled && _selectedSpeechRegionId == null) SpeechEnabled = false;
        }
        Notify(nameof(SelectedSpeechRegionId));
        Notify(nameof(SpeechAvailable));
        Notify(nameof(SpeechStatus));
        Notify(nameof(CanChooseSpeechRegion));
        Notify(nameof(ScanRegionHint));
        _pipeline?.SetScanRegions(ScanRegions.ToArray());
        // Save failures here propagate to the caller.
        await SaveScanProfileAsync(SelectedGame);
        Status = $"{removed.Name} silindi.";
    }
    private async Task ToggleSelectedScanRegionAsync()
    {
        if (_isScanningGames) { Status = "Oyun listesi yenilenirken tarama alanı değiştirilemez."; return; }
        if (SelectedScanRegion is null) return;
        // ScanRegion is a record, so IndexOf compares by value. A negative index means the
        // selection is no longer in the list.
        var index = ScanRegions.IndexOf(SelectedScanRegion);
        if (index < 0) return;
        var current = ScanRegions[index];
        // The last enabled region cannot be switched off. With three regions and only one enabled,
        // disabling that one is refused.
        if (current.Enabled && ScanRegions.Count(item => item.Enabled) == 1)
        {
            Status = "Son etkin alanı kapatmak için TÜM PENCERE seçeneğini kullan.";
            return;
        }
        // The record is immutable, so a modified copy replaces the item at the same index, and the
        // collection raises a replace notification.
        var updated = current with { Enabled = !current.Enabled };
        ScanRegions[index] = updated;
        SelectedScanRegion = updated;
        Notify(nameof(SelectedRegionToggleText));
        // Disabling the speech region moves speech to the first enabled region. Enabling a region
        // leaves the speech choice as it is.
        if (!updated.Enabled && _selectedSpeechRegionId == updated.Id)
        {
            _selectedSpeechRegionId = ScanRegions.FirstOrDefault(region => region.Enabled)?.Id;
            if (_speechEnabled && _selectedSpeechRegionId == null) SpeechEnabled = false;
        }
        Notify(nameof(SelectedSpeechRegionId));
        Notify(nameof(SpeechAvailable));
        Notify(nameof(SpeechStatus));
        Notify(nameof(ScanRegionHint));
        _pipeline?.SetScanRegions(ScanRegions.ToArray());
        await SaveScanProfileAsync(SelectedGame);
        Status = updated.Enabled ? $"{updated.Name} etkin." : $"{updated.Name} devre dışı.";
    }
    private async Task SaveScanProfileAsync(GameCandidate? game)
    {
        // A null game saves nothing.
        if (game is null) return;
        // The gate serializes profile writes, so overlapping saves cannot interleave on the same
        // files.
        await _profileGate.WaitAsync();
        try
        {
            Directory.CreateDirectory(AppPaths.ProfilesDir);
            var path = GetScanRegionProfilePath(game);
            // The content goes to a uniquely named temporary file first. The real profile is
            // replaced only after the full text has been written.
            var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The profile stores snapshots of the regions, ignored texts, speech region and
            // provider at the moment of saving.
            var profile = new GameScanProfile
            {
                Regions = [.. ScanRegions],
                IgnoredTexts = [.. IgnoredTexts],
                SpeechRegionId = _selectedSpeechRegionId,
                TranslationProvider = SelectedTranslationProvider
            };
            try
            {
                await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(profile));
                File.Move(temporaryPath, path, overwrite: true);
            }
            finally
            {
                // If the move did not happen, the temporary file is deleted. Errors while deleting
                // are ignored so they do not hide the original exception.
                try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
            }
        }
        finally
        {
            // The gate is released in finally so a failed write cannot block later saves.
            _ = _profileGate.Release();
        }
    }

    private async Task SaveScanProfileQuietlyAsync(GameCandidate? game)
    {
        // This wrapper shows a save failure as a page notice instead of passing the exception to
        // the caller.
        try { await SaveScanProfileAsync(game); }
        catch (Exception ex) { PageNotice = "Oyun profili kaydedilemedi: " + ex.Message; }
    }
}
