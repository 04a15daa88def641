/*
 * Holds the main window's state and user actions for a live game-text translator. The constructor
 * binds every command to its handler and starts initialization. Overlay events move the view model
 * in and out of two selection modes, one to ignore a shown text and one to correct it. These modes
 * are exclusive, and a second press of the same action cancels the active one. Settings, ignore
 * rules and corrections are stored through one database, opened lazily under a gate. DeepL keys
 * are checked for format and then written to the Windows credential vault. The translation-mode
 * summary is rebuilt from the chosen provider and from whether the bundled Argos files are
 * present.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Compression;
using System.Media;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using PelreNix.Common;
using PelreNix.Core;
using PelreNix.OCR;
using PelreNix.Storage;
using Microsoft.Win32;

namespace PelreNix.App;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    private readonly GameDetectionService _detector = new();
    private readonly TranslationOverlay _overlay = new();
    private readonly LocalSpeechReader _speechReader = new();
    /// <summary>
    /// One-slot gate used by GetDatabaseAsync so that only one caller runs Database.OpenAsync when
    /// several ask for the database before it exists.
    /// </summary>
    private readonly SemaphoreSlim _databaseGate = new(1, 1);
    private readonly SemaphoreSlim _profileGate = new(1, 1);
    private readonly CancellationTokenSource _shutdownCancellation = new();
    private DateTime _lastPipelineStatusLogAt = DateTime.MinValue;
    /// <summary>
    /// Stores the NormalizeForCache form of each ignored text with ordinal comparison. IgnoredTexts
    /// stores the trimmed display form. IgnoreSelectedOverlayText and RemoveIgnoredTextAsync always
    /// update both together.
    /// </summary>
    private readonly HashSet<string> _ignoredSourceTexts = new(StringComparer.Ordinal);
    private readonly Queue<long> _translationLatencySamples = new();
    /// <summary>
    /// The lines currently shown on the overlay. Both selection modes refuse to start unless at
    /// least one of these lines has source text.
    /// </summary>
    private IReadOnlyList<OverlayText> _lastVisibleLines = Array.Empty<OverlayText>();
    private string _featureHotkeyStatus = "Ctrl+Alt+F/X/R/W kullanılabilir";
    private bool _historyEnabled = true;
    private double _overlayTextScale = 1.0;
    private HashSet<string> _visibleSpeechLines = new(StringComparer.OrdinalIgnoreCase);
    private string _selectedHotkey = "Ctrl + Alt + T";
    private string _selectedTranslationProvider = "automatic";
    private string _globalTranslationProvider = "automatic";
    private string _registeredHotkey = "Ctrl + Alt + T";
    private string _currentPage = "Home";
    private string _historySearch = "";
    private string _glossarySearch = "";
    private string _glossarySource = "";
    private string _glossaryTarget = "";
    private string _glossaryCategory = "term";
    private string _status = "Çalışan oyun aranıyor…";
    private string _latency = "—";
    private string _translationRouteStatus = "Son motor: —";
    private string _hotkeyHint = "Ctrl+Alt+T · çeviriyi aç/kapat";
    private string _translationMode = "Çevrimiçi çeviri · yerel yedek hazırlanıyor";
    /// <summary>
    /// A scope with a null id is the shared, all-games glossary. The same option is also the first
    /// entry in GlossaryScopeOptions.
    /// </summary>
    private GlossaryScopeOption _selectedGlossaryScope = new(null, "Tüm oyunlar · ortak sözlük");
    public ObservableCollection<GameCandidate> Games { get; } = [];
    /// <summary>
    /// Multipliers for the overlay text size, from 0.85 to 1.5. The default _overlayTextScale of
    /// 1.0 matches the standard entry.
    /// </summary>
    public ObservableCollection<OverlayScaleOption> OverlayScaleOptions { get; } =
        new()
        {
            new OverlayScaleOption(0.85, "Küçük · %85"),
            new OverlayScaleOption(1.0, "Standart · %100"),
            new OverlayScaleOption(1.15, "Büyük · %115"),
            new OverlayScaleOption(1.30, "Daha büyük · %130"),
            new OverlayScaleOption(1.50, "En büyük · %150")
        };
    public ObservableCollection<HistoryEntry> HistoryEntries { get; } = [];
    public ObservableCollection<HistoryEntry> RecentHistory { get; } = [];
    public ObservableCollection<GlossaryEntry> GlossaryEntries { get; } = [];
    public ObservableCollection<GlossaryEntry> FilteredGlossaryEntries { get; } = [];
    public ObservableCollection<GlossaryScopeOption> GlossaryScopeOptions { get; } =
        [new GlossaryScopeOption(null, "Tüm oyunlar · ortak sözlük")];
    public ObservableCollection<ScanRegion> ScanRegions { get; } = [];
    public ObservableCollection<string> IgnoredTexts { get; } = [];
    public ObservableCollection<string> HotkeyOptions { get; } =
    [
        "Ctrl + Alt + T", "Ctrl + Alt + Y", "Ctrl + Shift + T", "Ctrl + Shift + Y"
    ];

    /// <summary>
    /// Retention periods in days. The label shows that 0 means history is kept without a limit.
    /// </summary>
    public ObservableCollection<HistoryRetentionOption> HistoryRetentionOptions { get; } =
    [
        new HistoryRetentionOption(0, "Sınırsız"),
        new HistoryRetentionOption(30, "30 gün"),
        new HistoryRetentionOption(90, "90 gün"),
        new HistoryRetentionOption(365, "1 yıl")
    ];

    /// <summary>
    /// The keys "automatic", "deepl" and "offline" are the values compared in
    /// SaveTranslationProviderAsync and UpdateTranslationModeSummary. Any other key falls into the
    /// automatic branch of the summary.
    /// </summary>
    public ObservableCollection<TranslationProviderOption> TranslationProviderOptions { get; } =
    [
        new TranslationProviderOption("automatic", "Google web öncelikli · ücretsiz MyMemory yedeği"),
        new TranslationProviderOption("deepl", "DeepL API · ücretsiz Developer veya mevcut Free"),
        new TranslationProviderOption("offline", "Çevrimdışı · Argos modeli")
    ];

    private string _pageNotice = "";

    public MainViewModel()
    {
        ScanCommand = new AsyncCommand(ScanAsync);
        StartCommand = new AsyncCommand(StartTrackedAsync);
        StopCommand = new AsyncCommand(StopTrackedAsync);
        ToggleCommand = new AsyncCommand(ToggleAsync);
        SelectRegionCommand = new AsyncCommand(SelectRegionAsync);
        FullWindowCommand = new AsyncCommand(UseFullWindowAsync);
        RemoveScanRegionCommand = new AsyncCommand(RemoveSelectedScanRegionAsync);
        ToggleScanRegionCommand = new AsyncCommand(ToggleSelectedScanRegionAsync);
        // The navigation task is discarded, so navigation errors are not observed here. A null
        // parameter navigates to "Home".
        NavigateCommand = new RelayCommand(page => _ = NavigateAsync(page?.ToString() ?? "Home"));
        ReportWrongTranslationCommand = new AsyncCommand(ReportWrongTranslationAsync);
        RemoveIgnoredTextCommand = new RelayCommand(source => _ = RemoveIgnoredTextAsync(source?.ToString()));
        // Overlay card clicks are passed on as this view model's own events, so a subscriber
        // decides what to do with the selected line. SelectionEnded clears both waiting flags.
        _overlay.IgnoreTextSelected += line => IgnoreTextSelected?.Invoke(line);
        _overlay.CorrectionTextSelected += line => CorrectionTextSelected?.Invoke(line);
        _overlay.SelectionEnded += OnOverlaySelectionEnded;
        SaveHotkeyCommand = new AsyncCommand(SaveHotkeyAsync);
        SaveTranslationProviderCommand = new AsyncCommand(SaveTranslationProviderAsync);
        SearchHistoryCommand = new AsyncCommand(SearchHistoryAsync);
        PreviousHistoryPageCommand = new AsyncCommand(() => ChangeHistoryPageAsync(-1));
        NextHistoryPageCommand = new AsyncCommand(() => ChangeHistoryPageAsync(1));
        ClearHistoryCommand = new AsyncCommand(ClearHistoryAsync);
        ClearTranslationCacheCommand = new AsyncCommand(ClearTranslationCacheAsync);
        ExportHistoryCommand = new AsyncCommand(ExportHistoryAsync);
        CopyHistoryCommand = new RelayCommand(CopyHistory);
        SaveGlossaryCommand = new AsyncCommand(SaveGlossaryAsync);
        EditGlossaryCommand = new RelayCommand(parameter =>
        {
            if (parameter is GlossaryEntry entry) EditGlossary(entry);
        });
        DeleteGlossaryCommand = new AsyncParameterCommand(DeleteGlossaryAsync);
        ResetGlossaryFormCommand = new RelayCommand(_ => ResetGlossaryForm());
        ImportGlossaryCommand = new AsyncCommand(ImportGlossaryAsync);
        ExportGlossaryCommand = new AsyncCommand(ExportGlossaryAsync);
        OpenDataFolderCommand = new RelayCommand(_ => OpenDataFolder());
        ExportDiagnosticsCommand = new AsyncCommand(ExportDiagnosticsAsync);
        ExportSettingsBackupCommand = new AsyncCommand(ExportSettingsBackupAsync);
        ImportSettingsBackupCommand = new AsyncCommand(ImportSettingsBackupAsync);
        DismissWelcomeCommand = new AsyncCommand(DismissWelcomeAsync);
        // Initialization starts as soon as the object is built. The task is kept so later work can
        // wait for it.
        _initializationTask = InitializeAsync();
    }

    /// <summary>
    /// Records the current SelectedHotkey as the registered one whether or not registration
    /// succeeded. The hint text then changes to tell the user to manage translation from the app
    /// instead.
    /// </summary>
    public void SetHotkeyAvailable(bool available)
    {
        _hotkeyAvailable = available;
        _registeredHotkey = SelectedHotkey;
        Notify(nameof(HotkeyStatus));
        HotkeyHint = available ? SelectedHotkey + " · çeviriyi aç/kapat" : "Kısayol dolu · çeviriyi uygulamadan yönet";
    }

    public void SetSpeechHotkeyAvailable(bool available)
    {
        _speechHotkeyAvailable = available;
        Notify(nameof(SpeechStatus));
    }

    /// <summary>
    /// Each false flag means that Ctrl+Alt combination could not be registered. For example,
    /// addRegion=false and report=false give the suffix "F, R" after "Ctrl+Alt+".
    /// </summary>
    public void SetFeatureHotkeyStatus(bool addRegion, bool ignoreText, bool report, bool window)
    {
        var taken = new List<string>();
        if (!addRegion) taken.Add("F");
        if (!ignoreText) taken.Add("X");
        if (!report) taken.Add("R");
        if (!window) taken.Add("W");
        FeatureHotkeyStatus = taken.Count == 0
            ? "Ctrl+Alt+F / X / R / W hazır"
            : "Kullanımda olan kısayol: Ctrl+Alt+" + string.Join(", ", taken);
    }

    /// <summary>
    /// Works as a toggle. A call while an ignore click is pending cancels it. Otherwise the call
    /// needs a running pipeline and a visible line with source text.
    /// </summary>
    public void BeginIgnoreSelection()
    {
        if (_pipeline?.IsRunning != true)
        {
            PageNotice = "Bir yazıyı hariç tutmak için önce çeviriyi başlat.";
            return;
        }
        if (_awaitingIgnoreClick)
        {
            _awaitingIgnoreClick = false;
            _overlay.EndIgnoreSelection();
            Status = "Hariç tutma iptal edildi.";
            return;
        }
        if (!_lastVisibleLines.Any(line => !string.IsNullOrWhiteSpace(line.SourceText)))
        {
            Status = "Hariç tutmak için önce ekranda çevrilmiş bir yazı olmalı.";
            return;
        }
        // Clears correction mode first so the overlay is never waiting for both kinds of click at
        // once.
        _awaitingCorrectionClick = false;
        _awaitingIgnoreClick = true;
        _overlay.BeginIgnoreSelection();
        Status = "Hariç tutulacak çeviri kartına tıkla. İptal: Ctrl+Alt+X.";
    }

    private void OnOverlaySelectionEnded()
    {
        _awaitingIgnoreClick = false;
        _awaitingCorrectionClick = false;
    }

    /// <summary>
    /// Duplicates are found by the normalized key, so texts that differ only in ways
    /// NormalizeForCache removes count as one rule. A text that normalizes to empty gets the same
    /// "already ignored" message and is not added.
    /// </summary>
    public void IgnoreSelectedOverlayText(OverlayText line)
    {
        _awaitingIgnoreClick = false;
        var source = line.SourceText.Trim();
        var normalizedSource = TextUtils.NormalizeForCache(source);
        if (normalizedSource.Length == 0 || !_ignoredSourceTexts.Add(normalizedSource))
        {
            Status = "Bu yazı zaten hariç tutuluyor.";
            return;
        }

        IgnoredTexts.Add(source);
        SelectedIgnoredText = source;
        // The running pipeline learns about the rule at once, and the rule is also saved to the
        // selected game's scan profile.
        _pipeline?.IgnoreSourceText(source);
        SaveScanProfileQuietlyAsync(SelectedGame);
        Status = "Yazı bu oyunda bir daha çevrilmeyecek; ayarlardan kuralı kaldırabilirsin.";
    }

    /// <summary>
    /// Null or whitespace input does nothing. After removal the selection moves to the first
    /// remaining rule, or becomes null when the list is empty.
    /// </summary>
    private async Task RemoveIgnoredTextAsync(string? source)
    {
        if (string.IsNullOrWhiteSpace(source)) return;
        var normalizedSource = TextUtils.NormalizeForCache(source);
        _ignoredSourceTexts.Remove(normalizedSource);
        IgnoredTexts.Remove(source);
        if (SelectedIgnoredText == source)
            SelectedIgnoredText = IgnoredTexts.FirstOrDefault();
        _pipeline?.AllowSourceText(source);
        await SaveScanProfileQuietlyAsync(SelectedGame);
        Status = "Hariç tutma kuralı kaldırıldı.";
    }


    /// <summary>
    /// Completes at once because starting correction mode is synchronous and only sets flags and
    /// overlay state.
    /// </summary>
    private Task ReportWrongTranslationAsync()
    {
        BeginCorrectionSelection();
        return Task.CompletedTask;
    }

    private void BeginCorrectionSelection()
    {
        if (_pipeline?.IsRunning != true)
        {
            PageNotice = "Bir çeviriyi düzeltmek için önce çeviriyi başlat.";
            return;
        }
        if (_awaitingCorrectionClick)
        {
            _awaitingCorrectionClick = false;
            // The same overlay call ends both selection modes, so it also cancels correction mode.
            _overlay.EndIgnoreSelection();
            Status = "Düzeltme seçimi iptal edildi.";
            return;
        }

        // A correction needs both the source and a translation on screen. An ignore rule only
        // needs the source text.
        if (!_lastVisibleLines.Any(line => !string.IsNullOrWhiteSpace(line.SourceText) &&
            !string.IsNullOrWhiteSpace(line.Text)))
        {
            Status = "Düzeltmek için önce ekranda çevrilmiş bir yazı olmalı.";
            return;
        }

        _awaitingIgnoreClick = false;
        _awaitingCorrectionClick = true;
        _overlay.BeginCorrectionSelection();
        Status = "Düzeltilecek çeviri kartına tıkla. İptal: Ctrl+Alt+R.";
    }

    public void CorrectSelectedOverlayText(OverlayText line)
        => SaveTranslationCorrectionAsync(line);

    /// <summary>
    /// A cancelled dialog or an empty corrected text returns without touching the database. Missing
    /// game or empty normalized source throws inside the try, and every failure is reported only
    /// through PageNotice.
    /// </summary>
    private async Task SaveTranslationCorrectionAsync(OverlayText line)
    {
        var dialog = new TranslationCorrectionWindow(
            line.SourceText,
            line.Text,
            SelectedGame?.Name ?? "seçili oyun");
        if (dialog.ShowDialog() != true) return;
        var correctedTranslation = dialog.CorrectedText;
        if (correctedTranslation.Length == 0) return;
        try
        {
            var db = await GetDatabaseAsync();
            var game = SelectedGame ?? throw new InvalidOperationException("Düzeltme için seçili oyun bulunamadı.");
            var normalizedSource = TextUtils.NormalizeForCache(line.SourceText);
            if (normalizedSource.Length == 0)
                throw new InvalidOperationException("Kaynak yazı boş olduğu için düzeltme kaydedilemedi.");
            // The correction is keyed by game id plus normalized source. Saving it again for the
            // same text upserts over the earlier correction.
            await new GameCorrectionStore(db).UpsertAsync(game.Id, normalizedSource,
                line.SourceText, correctedTranslation);
            RefreshActiveTranslationsAfterRuleChange();
            PageNotice = "Düzeltme yalnızca " + game.Name + " için kaydedildi; başka bir servise gönderilmedi.";
            Status = "Çeviri düzeltmesi kaydedildi; görünür satırlar yeniden çevriliyor.";
        }
        catch (Exception exception)
        {
            PageNotice = "Düzeltme kaydedilemedi: " + exception.Message;
        }
    }

    /// <summary>
    /// Clears the translator's glossary cache before the pipeline re-translates, so refreshed lines
    /// are built after the cache reset.
    /// </summary>
    private void RefreshActiveTranslationsAfterRuleChange()
    {
        _cachedTranslator?.InvalidateGlossaryCache();
        _pipeline?.RefreshTranslationsAfterRulesChanged();
    }

    /// <summary>
    /// When speech is unavailable, the call opens Settings instead of toggling. The notice
    /// separates a missing Turkish system voice from a missing or disabled subtitle region.
    /// </summary>
    public void ToggleSpeechReading()
    {
        if (!SpeechAvailable)
        {
            CurrentPage = "Settings";
            PageNotice = !_speechReader.IsAvailable
                ? "Sesli okuma için Windows'ta Türkçe bir konuşma sesi yüklü olmalı."
                : "Sesli okuma için önce altyazı alanı seç ve etkinleştir.";
            return;
        }
        SpeechEnabled = !SpeechEnabled;
    }

    /// <summary>
    /// Stores the flag as a JSON boolean under "speech_enabled". A failure is only shown as a
    /// notice and the in-memory setting stays as it is.
    /// </summary>
    private async Task PersistSpeechEnabledAsync(bool enabled)
    {
        try
        {
            var db = await GetDatabaseAsync();
            await new SettingsStore(db).SetAsync("speech_enabled",
                JsonSerializer.Serialize(enabled));
        }
        catch (Exception exception)
        {
            PageNotice = "Sesli okuma tercihi kaydedilemedi: " + exception.Message;
        }
    }

    public void RequestHotkeyRegistration()
    {
        // Turns the display label into a modifier mask and a key. Any label not listed, including
        // the default, maps to Ctrl+Alt+T.
        var (modifiers, key) = SelectedHotkey switch
        {
            "Ctrl + Alt + Y" => (ModAlt | ModControl, Key.Y),
            "Ctrl + Shift + T" => (ModControl | ModShift, Key.T),
            "Ctrl + Shift + Y" => (ModControl | ModShift, Key.Y),
            _ => (ModAlt | ModControl, Key.T)
        };
        // The WPF key is turned into a Win32 virtual-key code for whoever handles the registration
        // request.
        HotkeyRegistrationRequested?.Invoke(modifiers, (uint)KeyInterop.VirtualKeyFromKey(key));
    }

    private async Task SaveHotkeyAsync()
    {
        // The choice is saved before registration is requested. The notice then reads
        // _hotkeyAvailable as it stands after that request.
        var db = await GetDatabaseAsync();
        await new SettingsStore(db).SetAsync("global_hotkey", JsonSerializer.Serialize(SelectedHotkey));
        RequestHotkeyRegistration();
        PageNotice = _hotkeyAvailable ? "Klavye kısayolu kaydedildi." : "Kısayol kaydedildi ancak başka bir uygulama tarafından kullanılıyor.";
    }

    private async Task SaveTranslationProviderAsync()
    {
        // The provider cannot change while translation is starting, stopping or running.
        // _globalTranslationProvider is updated only after the setting has been saved.
        if (_starting || _stopping || IsTranslationRunning)
        {
            PageNotice = "Motor tercihini değiştirmek için önce çeviriyi durdur.";
            return;
        }

        var db = await GetDatabaseAsync();
        await new SettingsStore(db).SetAsync(
            "translation_provider", JsonSerializer.Serialize(SelectedTranslationProvider));
        _globalTranslationProvider = SelectedTranslationProvider;
        UpdateTranslationModeSummary();
        PageNotice = SelectedTranslationProvider == "deepl" && !_deepLApiKeyAvailable
            ? "DeepL seçildi. Ücretsiz Developer UUID anahtarını veya mevcut aboneliklere ait eski :fx anahtarını ekle."
            : "Çeviri motoru tercihi kaydedildi.";
    }

    /// <summary>
    /// The confirmation flag is reset first, so every save needs a fresh confirmation. Keys are
    /// trimmed before checking.
    /// </summary>
    public void SaveDeepLApiKey(string value, bool developerFreePlanConfirmed)
    {
        DeepLDeveloperFreePlanConfirmed = false;
        var key = value.Trim();
        // A key ending in ":fx" whose first part is a hyphenated UUID ("D" format, 36 characters)
        // is Free. A bare hyphenated UUID is Developer. Anything else is null. Example: a
        // 36-character UUID plus ":fx" is 39 characters, and classification gives Free.
        DeepLApiKeyType? keyType =
            key.EndsWith(":fx", StringComparison.OrdinalIgnoreCase) &&
                Guid.TryParseExact(key[..^3], "D", out _)
                    ? DeepLApiKeyType.Free
                    : Guid.TryParseExact(key, "D", out _)
                        ? DeepLApiKeyType.Developer
                        : null;
        // Besides the type check, the length must be 10 to 512 and the key may contain no
        // whitespace.
        if (key.Length is < 10 or > 512 || key.Any(char.IsWhiteSpace) || keyType is null)
        {
            PageNotice = "DeepL anahtar biçimi tanınmadı. Eski Free anahtarı :fx ile biter; yeni Developer anahtarı tireli UUID biçimindedir.";
            return;
        }
        if (keyType == DeepLApiKeyType.Developer && !developerFreePlanConfirmed)
        {
            PageNotice = "Yeni UUID anahtarını kaydetmek için önce DeepL hesabında API Developer (ücretsiz) planını doğrula ve onay kutusunu işaretle.";
            return;
        }

        try
        {
            // The key goes to the credential vault before any flag changes, so a throwing Save
            // leaves the previous key state untouched.
            WindowsCredentialVault.Save(key, keyType.Value);
            _deepLApiKeyStored = true;
            _deepLApiKeyAvailable = true;
            _deepLApiKeyType = keyType;
            Notify(nameof(HasDeepLApiKey));
            Notify(nameof(DeepLApiKeyStatus));
            if (keyType == DeepLApiKeyType.Developer) DeepLDeveloperFreePlanConfirmed = false;
            UpdateTranslationModeSummary();
            PageNotice = keyType == DeepLApiKeyType.Developer
                ? "DeepL API Developer anahtarı Windows Kimlik Bilgileri'ne kaydedildi. Ücretsiz toplam kota dolarsa Quadarel yerel yedeğe geçer; ücretli plana yükseltme yapmaz."
                : "Eski DeepL API Free anahtarı Windows Kimlik Bilgileri'ne kaydedildi; Quadarel veritabanına veya tanılama raporuna yazılmaz.";
        }
        catch (Exception exception)
        {
            PageNotice = "DeepL anahtarı güvenli biçimde kaydedilemedi: " + exception.Message;
        }
    }

    public void RemoveDeepLApiKey()
    {
        // The default button is No. Only an explicit Yes removes the key.
        if (MessageBox.Show("DeepL API anahtarı Windows Kimlik Bilgileri'nden silinsin mi?",
            "DeepL anahtarını sil", MessageBoxButton.YesNo, MessageBoxImage.Warning,
            MessageBoxResult.No) != MessageBoxResult.Yes) return;
        try
        {
            WindowsCredentialVault.Delete();
            _deepLApiKeyStored = false;
            _deepLApiKeyAvailable = false;
            _deepLApiKeyType = null;
            Notify(nameof(HasDeepLApiKey));
            Notify(nameof(DeepLApiKeyStatus));
            UpdateTranslationModeSummary();
            PageNotice = "DeepL API anahtarı bu Windows hesabından silindi.";
        }
        catch (Exception exception)
        {
            PageNotice = "DeepL anahtarı silinemedi: " + exception.Message;
        }
    }

    /// <summary>
    /// Checks that a key matches its stated type. The length test for Free keeps key[..^3] from
    /// running on a string of three characters or fewer. A null type or null key gives false.
    /// </summary>
    private static bool IsFreeDeepLApiKey(string? key, DeepLApiKeyType? keyType) => keyType switch
    {
        DeepLApiKeyType.Free => key?.Length > ":fx".Length &&
            key.EndsWith(":fx", StringComparison.OrdinalIgnoreCase) &&
            Guid.TryParseExact(key[..^3], "D", out _),
        DeepLApiKeyType.Developer => !string.IsNullOrWhiteSpace(key) &&
            Guid.TryParseExact(key, "D", out _),
        _ => false
    };

    private void UpdateTranslationModeSummary()
    {
        // The fallback text depends on the same Argos file check used by the offline branch.
        var localFallback = IsBundledArgosReady()
            ? "Argos yerel yedeği"
            : "sınırlı oyun sözlüğü yedeği";
        TranslationMode = SelectedTranslationProvider switch
        {
            "deepl" => _deepLApiKeyAvailable
                ? (_deepLApiKeyType == DeepLApiKeyType.Developer ? "DeepL API Developer" : "DeepL API Free") + " · hata/kota sınırında " + localFallback
                : "DeepL ücretsiz anahtarı ekle · " + localFallback + " hazır",
            "offline" => IsBundledArgosReady()
                ? "Tamamen çevrimdışı · Argos EN→TR modeli"
                : "Çevrimdışı sözlük · Argos modeli bulunamadı",
            _ => "Otomatik · Google web öncelikli, MyMemory yedeği · " + localFallback
        };
    }

    /// <summary>
    /// Looks for the bundled Argos runtime under the "argos" folder next to the executable. Any
    /// missing interpreter, server script, Python package, native library, extension module or
    /// model file makes the result false.
    /// </summary>
    private static bool IsBundledArgosReady()
    {
        var root = Path.Combine(AppContext.BaseDirectory, "argos");
        var sitePackages = Path.Combine(root, "py");
        var ctranslate2 = Path.Combine(sitePackages, "ctranslate2");
        var sentencePiece = Path.Combine(sitePackages, "sentencepiece");
        var package = Path.Combine(root, "packages", "translate-en_tr-1_5");
        var metadata = Path.Combine(package, "metadata.json");
        var model = Path.Combine(package, "model", "model.bin");
        var vocabulary = Path.Combine(package, "model", "shared_vocabulary.txt");
        // Order matters here. Files inside ctranslate2 are checked, and sentencepiece is checked
        // with Directory.Exists, before EnumerateFiles runs on either folder. Short-circuiting
        // therefore stops before enumerating a folder that does not exist.
        if (!File.Exists(Path.Combine(root, "python", "python.exe")) ||
            !File.Exists(Path.Combine(root, "argos_server.py")) ||
            !File.Exists(Path.Combine(sitePackages, "argostranslate", "__init__.py")) ||
            !File.Exists(Path.Combine(ctranslate2, "__init__.py")) ||
            !File.Exists(Path.Combine(ctranslate2, "ctranslate2.dll")) ||
            !File.Exists(Path.Combine(ctranslate2, "libiomp5md.dll")) ||
            !Directory.Exists(sentencePiece) ||
            !Directory.EnumerateFiles(ctranslate2, "_ext*.pyd").Any() ||
            !Directory.EnumerateFiles(sentencePiece, "_sentencepiece*.pyd").Any() ||
            !File.Exists(metadata) ||
            !File.Exists(Path.Combine(package, "sentencepiece.model")) ||
            !File.Exists(model) ||
            !File.Exists(vocabulary))
            return false;

        try
        {
            // The package must declare English to Turkish in metadata.json, and the three model
            // files must be non-empty. IO, access and JSON errors all count as not ready.
            using var document = JsonDocument.Parse(File.ReadAllText(metadata));
            var metadataRoot = document.RootElement;
            return metadataRoot.TryGetProperty("from_code", out var from) &&
                string.Equals(from.GetString(), "en", StringComparison.OrdinalIgnoreCase) &&
                metadataRoot.TryGetProperty("to_code", out var to) &&
                string.Equals(to.GetString(), "tr", StringComparison.OrdinalIgnoreCase) &&
                new FileInfo(Path.Combine(package, "sentencepiece.model")).Length > 0 &&
                new FileInfo(model).Length > 0 &&
                new FileInfo(vocabulary).Length > 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException) { return false; }
    }

    /// <summary>
    /// Returns the cached database without locking once it exists. The ??= inside the gate
    /// re-checks, so callers that waited behind the first opener reuse its result. If OpenAsync
    /// throws, _database stays null and the next call tries again.
    /// </summary>
    private async Task<Database> GetDatabaseAsync()
    {
        if (_database is not null) return _database;
        await _databaseGate.WaitAsync();
        try
        {
            return _database ??= await Database.OpenAsync();
        }
        finally
        {
            _databaseGate.Release();
        }
    }
}
