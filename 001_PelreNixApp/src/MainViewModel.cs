/*
 * Holds the state that a WPF window binds to and keeps it consistent as the user acts. Each public
 * setter changes its backing field only when the value really changes, then raises PropertyChanged
 * for itself and for every derived property that reads it, so bound controls refresh together.
 * Setters that persist settings, such as speech, accessibility, history privacy, translation
 * provider and speech region, write only once _settingsInitialized is true. The Can… properties
 * and ToggleButtonText read the shared _starting, _stopping, _isScanningGames, _isShuttingDown and
 * pipeline state, and they keep scans, region edits and game switches from overlapping a start, a
 * stop or a running translation.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PelreNix.Common;
using PelreNix.Core;
using PelreNix.Storage;

namespace PelreNix.App;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    private const string AppVersion = "1.31.46";
    /// <summary>
    /// The start, stop and initialization task fields begin as Task.CompletedTask, so awaiting any
    /// of them before real work has been assigned finishes at once instead of failing on null.
    /// </summary>
    private Task _initializationTask = Task.CompletedTask;
    private Database? _database;
    private HttpClient? _translationHttp;
    private Task _startTask = Task.CompletedTask;
    private Task _stopTask = Task.CompletedTask;
    private GameTranslationPipeline? _pipeline;
    private Database? _pipelineDatabase;
    private CachedTranslator? _cachedTranslator;
    private ArgosLocalTranslationEngine? _localTranslationEngine;
    private Serilog.ILogger? _ocrLogger;
    private PipelineStatus _lastLoggedPipelineStatus = PipelineStatus.Idle;
    private GameCandidate? _selectedGame;
    private ScanRegion? _selectedScanRegion;
    private string? _selectedSpeechRegionId;
    private long _translationUiRevision;
    private long _lastSpeechRevision;
    private bool _awaitingIgnoreClick;
    private bool _awaitingCorrectionClick;
    private string? _selectedIgnoredText;
    private bool _starting;
    private bool _stopping;
    private bool _isScanningGames;
    private bool _isShuttingDown;
    private bool _translationsVisible;
    private bool _targetClosedStatusShown;
    private bool _hotkeyAvailable;
    private bool _speechHotkeyAvailable;
    private bool _speechEnabled;
    /// <summary>
    /// Every persisting setter checks this flag first; while it is false, assignments only update
    /// the fields and the UI, and nothing is saved.
    /// </summary>
    private bool _settingsInitialized;
    /// <summary>
    /// The HistoryRetentionDays setter keeps this at 0, 30, 90 or 365.
    /// </summary>
    private int _historyRetentionDays;
    private bool _welcomeCompleted;
    private const int MaxGlossaryEntries = 10000;
    /// <summary>
    /// 10 * 1024 * 1024 is 10,485,760 bytes.
    /// </summary>
    private const long MaxGlossaryImportBytes = 10 * 1024 * 1024;
    /// <summary>
    /// These values match the Win32 RegisterHotKey modifier flags and combine with bitwise OR; for
    /// example, Ctrl+Alt is 0x0002 | 0x0001 = 0x0003.
    /// </summary>
    private const uint ModControl = 0x0002;
    private const uint ModAlt = 0x0001;
    private const uint ModShift = 0x0004;
    private bool _overlayHighContrast;
    private bool _deepLApiKeyStored;
    private bool _deepLApiKeyAvailable;
    private DeepLApiKeyType? _deepLApiKeyType;
    private bool _developerFreePlanConfirmed;
    private bool _glossaryForce;
    private long? _editingGlossaryId;
    private int _glossaryLoadGeneration;
    public event Action<uint, uint>? HotkeyRegistrationRequested;
    private long _historyCount;
    private long _cacheCount;
    private long _latestOcrLatencyMs;
    private int _glossaryCount;
    /// <summary>
    /// _historyPage is zero-based, which is why HistoryPageText adds 1 when it displays it.
    /// </summary>
    private const int HistoryPageSize = 100;
    private int _historyPage;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ICommand ScanCommand { get; }
    public ICommand StartCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand ToggleCommand { get; }
    public ICommand SelectRegionCommand { get; }
    public ICommand FullWindowCommand { get; }
    public ICommand RemoveScanRegionCommand { get; }
    public ICommand ToggleScanRegionCommand { get; }
    public ICommand ReportWrongTranslationCommand { get; }
    public ICommand RemoveIgnoredTextCommand { get; }
    public ICommand NavigateCommand { get; }
    public ICommand SaveHotkeyCommand { get; }
    public ICommand SaveTranslationProviderCommand { get; }
    public ICommand SearchHistoryCommand { get; }
    public ICommand PreviousHistoryPageCommand { get; }
    public ICommand NextHistoryPageCommand { get; }
    public ICommand ClearHistoryCommand { get; }
    public ICommand ClearTranslationCacheCommand { get; }
    public ICommand ExportHistoryCommand { get; }
    public ICommand CopyHistoryCommand { get; }
    public ICommand SaveGlossaryCommand { get; }
    public ICommand EditGlossaryCommand { get; }
    public ICommand DeleteGlossaryCommand { get; }
    public ICommand ResetGlossaryFormCommand { get; }
    public ICommand ImportGlossaryCommand { get; }
    public ICommand ExportGlossaryCommand { get; }
    public ICommand OpenDataFolderCommand { get; }
    public ICommand ExportDiagnosticsCommand { get; }
    public ICommand ExportSettingsBackupCommand { get; }
    public ICommand ImportSettingsBackupCommand { get; }
    public ICommand DismissWelcomeCommand { get; }

    public event Action<OverlayText>? IgnoreTextSelected;
    public event Action<OverlayText>? CorrectionTextSelected;

    public string SelectedHotkey
    {
        get => _selectedHotkey;
        set
        {
            if (_selectedHotkey == value) return;
            _selectedHotkey = value;
            Notify(nameof(SelectedHotkey));
            // HotkeyStatus compares the selection with the registered hotkey, so it has to refresh
            // whenever the selection changes.
            Notify(nameof(HotkeyStatus));
        }
    }
    public bool SpeechEnabled
    {
        get => _speechEnabled;
        set
        {
            if (_speechEnabled == value) return;
            // Turning speech on with no Turkish voice, or with no enabled speech region, is
            // refused. The notice names whichever condition failed, and the field stays false.
            if (value && !SpeechAvailable)
            {
                PageNotice = !_speechReader.IsAvailable
                    ? "Sesli okuma için Windows'ta Türkçe bir konuşma sesi yüklü olmalı."
                    : "Sesli okuma için önce altyazı alanı seç ve etkinleştir.";
                // The notification is raised even though nothing changed, so a checkbox that
                // already flipped to checked reads the false value back and reverts.
                Notify(nameof(SpeechEnabled));
                return;
            }
            _speechEnabled = value;
            Notify(nameof(SpeechEnabled));
            Notify(nameof(SpeechStatus));
            // Queued visible lines are dropped on every toggle, whether on or off, so text
            // collected before the change is not read aloud afterwards.
            _visibleSpeechLines.Clear();
            if (!value) _speechReader.Stop();
            if (_settingsInitialized) PersistSpeechEnabledAsync(value);
        }
    }
    /// <summary>
    /// This is true only when the reader has a voice and ScanRegions holds an enabled region whose
    /// Id equals the selected speech region id. Disabling that region therefore turns it false.
    /// </summary>
    public bool SpeechAvailable => _speechReader.IsAvailable && ScanRegions.Any(region => region.Enabled && region.Id == _selectedSpeechRegionId);
    public bool CanChooseSpeechRegion => ScanRegions.Count > 0 && !_isScanningGames;
    public string FeatureHotkeyStatus
    {
        get => _featureHotkeyStatus;
        private set { if (_featureHotkeyStatus != value) { _featureHotkeyStatus = value; Notify(nameof(FeatureHotkeyStatus)); } }
    }
    public string? SelectedIgnoredText
    {
        get => _selectedIgnoredText;
        set { if (_selectedIgnoredText == value) return; _selectedIgnoredText = value; Notify(nameof(SelectedIgnoredText)); Notify(nameof(CanRemoveIgnoredText)); }
    }
    public bool CanRemoveIgnoredText => !string.IsNullOrWhiteSpace(SelectedIgnoredText);
    public ScanRegion? SelectedScanRegion
    {
        get => _selectedScanRegion;
        set
        {
            if (_selectedScanRegion == value) return;
            _selectedScanRegion = value;
            Notify(nameof(SelectedScanRegion));
            Notify(nameof(CanRemoveScanRegion));
            Notify(nameof(CanToggleScanRegion));
            Notify(nameof(SelectedRegionToggleText));
        }
    }
    public bool CanRemoveScanRegion => SelectedScanRegion != null && !_isScanningGames;
    public bool CanToggleScanRegion => SelectedScanRegion != null && !_isScanningGames;
    public string SelectedRegionToggleText => SelectedScanRegion?.Enabled == true ? "KAPAT" : "AÇ";
    public string SelectedSpeechRegionId
    {
        get => _selectedSpeechRegionId ?? "";
        set
        {
            // Empty or whitespace input is stored as null, and the getter returns "" for null. For
            // example, when no region is selected, binding "" or "  " normalizes to null, equals
            // the current value and returns early without stopping speech or saving.
            string? normalized = string.IsNullOrWhiteSpace(value) ? null : value;
            if (_selectedSpeechRegionId == normalized) return;
            _selectedSpeechRegionId = normalized;
            // Speech stops and queued lines are cleared before the change is announced, so nothing
            // from the previous region keeps being read.
            _speechReader.Stop();
            _visibleSpeechLines.Clear();
            Notify(nameof(SelectedSpeechRegionId));
            Notify(nameof(SpeechAvailable));
            Notify(nameof(SpeechStatus));
            // The speech region is saved with the selected game's scan profile, so nothing is
            // saved when no game is selected.
            if (_settingsInitialized && SelectedGame is not null) SaveScanProfileQuietlyAsync(SelectedGame);
        }
    }
    public string SpeechStatus
    {
        get
        {
            // The checks run from most to least basic: a missing voice, then a missing or disabled
            // speech region, then a Ctrl+Alt+D hotkey taken by another application. Only when all
            // three pass does the text describe the plain on or off state.
            if (!_speechReader.IsAvailable) return "Windows Türkçe konuşma sesi bulunamadı; sesli okuma kullanılamıyor.";
            if (!SpeechAvailable) return "Sesli okuma için bir altyazı alanı ekleyip onu ses alanı olarak seç.";
            if (!_speechHotkeyAvailable) return _speechEnabled ? "Açık · yeni çeviriler okunuyor; Ctrl+Alt+D başka bir uygulama tarafından kullanılıyor." : "Kapalı · Ctrl+Alt+D başka bir uygulama tarafından kullanılıyor.";
            return _speechEnabled ? "Açık · yeni çeviriler yerel Türkçe sesle okunuyor. Kısayol: Ctrl+Alt+D." : "Kapalı · açmak için Ctrl+Alt+D tuşlarına bas veya bu seçeneği işaretle.";
        }
    }
    public string SelectedTranslationProvider
    {
        get => _selectedTranslationProvider;
        set
        {
            // Ids that match no entry in TranslationProviderOptions are ignored and leave the
            // current provider unchanged.
            if (_selectedTranslationProvider == value || !TranslationProviderOptions.Any(option => option.Id == value)) return;
            _selectedTranslationProvider = value;
            Notify(nameof(SelectedTranslationProvider));
            UpdateTranslationModeSummary();
            if (_settingsInitialized && SelectedGame is not null) SaveScanProfileQuietlyAsync(SelectedGame);
        }
    }
    public bool HasDeepLApiKey => _deepLApiKeyStored;
    public bool DeepLDeveloperFreePlanConfirmed
    {
        get => _developerFreePlanConfirmed;
        set
        {
            if (_developerFreePlanConfirmed == value) return;
            _developerFreePlanConfirmed = value;
            Notify(nameof(DeepLDeveloperFreePlanConfirmed));
        }
    }
    public bool IsWelcomePanelVisible => !_welcomeCompleted;
    public double OverlayTextScale
    {
        get => _overlayTextScale;
        set
        {
            // Values within 0.001 of a listed option are kept, and anything else falls back to
            // 1.0. For example, 1.37 becomes 1.0 unless some option equals 1.37. The equality
            // check uses the same tolerance, so rounding noise from a slider or a stored double
            // causes no save.
            double normalized = OverlayScaleOptions.Any(option => Math.Abs(option.Value - value) < 0.001) ? value : 1.0;
            if (Math.Abs(_overlayTextScale - normalized) < 0.001) return;
            // The overlay always receives both accessibility values together, so changing one
            // never resets the other.
            _overlayTextScale = normalized; _overlay.ConfigureAccessibility(_overlayTextScale, _overlayHighContrast);
            Notify(nameof(OverlayTextScale));
            if (_settingsInitialized) SaveAccessibilitySettingsAsync();
        }
    }
    public bool OverlayHighContrast
    {
        get => _overlayHighContrast;
        set
        {
            if (_overlayHighContrast == value) return;
            _overlayHighContrast = value; _overlay.ConfigureAccessibility(_overlayTextScale, _overlayHighContrast);
            Notify(nameof(OverlayHighContrast));
            if (_settingsInitialized) SaveAccessibilitySettingsAsync();
        }
    }
    public bool HistoryEnabled
    {
        get => _historyEnabled;
        set { if (_historyEnabled == value) return; _historyEnabled=value; Notify(nameof(HistoryEnabled)); if (_settingsInitialized) SaveHistoryPrivacySettingsAsync(false); }
    }
    public int HistoryRetentionDays
    {
        get => _historyRetentionDays;
        set
        {
            // Any value outside 0, 30, 90 and 365 is coerced to 0; for example, 45 becomes 0.
            int normalized = value is 0 or 30 or 90 or 365 ? value : 0;
            if (_historyRetentionDays == normalized) return; _historyRetentionDays=normalized; Notify(nameof(HistoryRetentionDays));
            if (_settingsInitialized) SaveHistoryPrivacySettingsAsync(true);
        }
    }
    /// <summary>
    /// The checks run in order: no stored key; a stored key that is not usable; a usable Developer
    /// key; and any other usable key.
    /// </summary>
    public string DeepLApiKeyStatus => !_deepLApiKeyStored
        ? "DeepL API anahtarı henüz eklenmedi."
        : !_deepLApiKeyAvailable
            ? "Kayıtlı DeepL anahtarı desteklenen ücretsiz plan biçiminde değil; Quadarel bu anahtarı kullanmaz. İstersen silebilirsin."
            : _deepLApiKeyType == DeepLApiKeyType.Developer
                ? "DeepL API Developer anahtarı Windows Kimlik Bilgileri'nde saklanıyor · 1.000.000 karakter toplam ücretsiz kota."
                : "Eski DeepL API Free :fx anahtarı Windows Kimlik Bilgileri'nde saklanıyor.";

    public string CurrentPage
    {
        get => _currentPage;
        // A page switch has to notify the title, the subtitle and all four Is…Page flags, because
        // each of them is derived from CurrentPage.
        private set
        {
            if (_currentPage == value) return;
            _currentPage = value;
            Notify(nameof(CurrentPage));
            Notify(nameof(PageTitle));
            Notify(nameof(PageSubtitle));
            Notify(nameof(IsHomePage));
            Notify(nameof(IsHistoryPage));
            Notify(nameof(IsGlossaryPage));
            Notify(nameof(IsSettingsPage));
        }
    }
    public string PageTitle => CurrentPage switch
    {
        "History" => "Çeviri geçmişi",
        "Glossary" => "Oyun sözlüğü",
        "Settings" => "Ayarlar ve tanılama",
        _ => "Genel bakış"
    };
    public string PageSubtitle => CurrentPage switch
    {
        "History" => "Son çevirilerini bul, kopyala ve yönet.",
        "Glossary" => "Oyun terimlerinin Türkçe karşılığını kendin belirle.",
        "Settings" => "Uygulama durumu, veriler ve sorun giderme araçları.",
        _ => "Oyununu seç ve çeviriyi yönet."
    };
    /// <summary>
    /// Only "History", "Glossary" and "Settings" are matched by name in the title and subtitle; any
    /// other page string shows the overview texts, but IsHomePage is true only for "Home".
    /// </summary>
    public bool IsHomePage => CurrentPage == "Home";
    public bool IsHistoryPage => CurrentPage == "History";
    public bool IsGlossaryPage => CurrentPage == "Glossary";
    public bool IsSettingsPage => CurrentPage == "Settings";
    public string HistorySearch
    {
        get => _historySearch;
        set { if (_historySearch==value) return; _historySearch=value; Notify(nameof(HistorySearch)); }
    }
    public string GlossarySearch
    {
        get => _glossarySearch;
        // Unlike the other glossary form fields, the search text re-filters the list on each
        // change.
        set { if (_glossarySearch == value) return; _glossarySearch = value; Notify(nameof(GlossarySearch)); ApplyGlossaryFilter(); }
    }
    public string GlossarySource
    {
        get => _glossarySource;
        set { if (_glossarySource == value) return; _glossarySource=value; Notify(nameof(GlossarySource)); }
    }
    public string GlossaryTarget
    {
        get => _glossaryTarget;
        set { if (_glossaryTarget == value) return; _glossaryTarget=value; Notify(nameof(GlossaryTarget)); }
    }
    public string GlossaryCategory
    {
        get => _glossaryCategory;
        set { if (_glossaryCategory == value) return; _glossaryCategory=value; Notify(nameof(GlossaryCategory)); }
    }
    public bool GlossaryForce
    {
        get => _glossaryForce;
        set { if (_glossaryForce == value) return; _glossaryForce=value; Notify(nameof(GlossaryForce)); }
    }
    public GlossaryScopeOption SelectedGlossaryScope
    {
        get => _selectedGlossaryScope;
        set
        {
            if (value == null || ReferenceEquals(_selectedGlossaryScope, value)) return;
            // Reselecting the active entry (for example when the ComboBox is
            // refreshed) must not discard an already loaded or edited term.
            if (string.Equals(_selectedGlossaryScope.GameId, value.GameId, StringComparison.Ordinal)) return;
            // A different scope first resets the form, which drops any entry being edited, and
            // then reloads the glossary for the new scope once settings are initialized.
            _selectedGlossaryScope = value;
            ResetGlossaryForm();
            Notify(nameof(SelectedGlossaryScope));
            Notify(nameof(GlossaryScopeHint));
            if (_settingsInitialized) _ = LoadGlossaryAsync();
        }
    }
    /// <summary>
    /// A null GameId is the shared scope that applies to every game.
    /// </summary>
    public string GlossaryScopeHint => SelectedGlossaryScope.GameId is null
        ? "Bu terimler tüm oyunlarda geçerlidir. Oyun sözlüğündeki aynı terimler ortak karşılığın üzerine yazılır."
        : $"Bu terimler yalnızca {SelectedGlossaryScope.Name} için geçerlidir ve ortak sözlükteki aynı karşılıkların yerine geçer.";
    /// <summary>
    /// With no glossary id being edited the form adds a new term; otherwise it saves changes to
    /// that entry.
    /// </summary>
    public string GlossarySaveButton => _editingGlossaryId is null ? "TERİMİ EKLE" : "DEĞİŞİKLİKLERİ KAYDET";
    public string HistoryCountText => _historyCount.ToString("N0");
    /// <summary>
    /// The page count is the ceiling of records divided by 100, with a minimum of 1. For example,
    /// 250 records give Ceiling(2.5) = 3, so index 0 shows "Sayfa 1 / 3", and 0 records still show
    /// "/ 1".
    /// </summary>
    public string HistoryPageText => $"Sayfa {_historyPage + 1} / {Math.Max(1, (int)Math.Ceiling(_historyCount / (double)HistoryPageSize))}  ·  {_historyCount:N0} kayıt";
    public bool CanPreviousHistoryPage => _historyPage > 0;
    /// <summary>
    /// The cast makes the multiplication run in long. With 250 records, page index 1 checks 200
    /// &lt; 250, which is true, and page index 2 checks 300 &lt; 250, which is false, so the last
    /// page disables Next.
    /// </summary>
    public bool CanNextHistoryPage => (long)(_historyPage + 1) * HistoryPageSize < _historyCount;
    public string CacheCountText => _cacheCount.ToString("N0");
    public string GlossaryCountText => _glossaryCount.ToString("N0");
    public string DataLocation => Database.DefaultFilePath;
    public string PageNotice
    {
        get => _pageNotice;
        private set { if (_pageNotice != value) { _pageNotice = value; Notify(nameof(PageNotice)); } }
    }
    public string AppVersionText => $"PelreNix · {AppVersion}";

    public string OfflineEngineStatus => IsBundledArgosReady()
        ? "Çevrimdışı Argos EN→TR motoru ve modeli yüklü"
        : "Argos modeli eksik; otomatik/DeepL modlarında yalnızca sınırlı oyun sözlüğü yedeği kullanılabilir";
    /// <summary>
    /// A selection that has not been saved is reported first. Only when the selection matches the
    /// registered hotkey does the text report whether registration succeeded.
    /// </summary>
    public string HotkeyStatus => SelectedHotkey != _registeredHotkey
        ? $"Seçim kaydedilmedi; etkin: {_registeredHotkey}"
        : _hotkeyAvailable ? $"{SelectedHotkey} kullanılabilir" : "Kısayol başka bir uygulama tarafından kullanılıyor";

    public string OcrModelStatus
    {
        get
        {
            // If either the detection model file or the recognition model file is missing, the
            // model is reported as not yet prepared.
            if (!File.Exists(AppPaths.PaddleDetModel) || !File.Exists(AppPaths.PaddleRecModel))
                return "OCR modeli ilk çeviri başlatıldığında hazırlanacak";
            return "OCR modeli hazır · GPU destekli, gerekirse CPU yedeği";
        }
    }

    public GameCandidate? SelectedGame
    {
        get => _selectedGame;
        set
        {
            if (_selectedGame == value) return;
            // The game cannot change while a start or stop is in progress or the pipeline is
            // running. Notifying with the old value makes a bound selector snap back to the game
            // still in use.
            if (_starting || _stopping || _pipeline?.IsRunning == true)
            {
                PageNotice = "Oyun penceresini değiştirmek için önce çeviriyi durdur veya başlatma işleminin bitmesini bekle.";
                Notify(nameof(SelectedGame));
                return;
            }
            _selectedGame = value;
            // The new game's scan profile is loaded before the notifications, so the region hint
            // and the gates below read the new game's regions.
            LoadScanProfile(value);
            Notify(nameof(SelectedGame));
            Notify(nameof(GameSubline));
            Notify(nameof(ScanRegionHint));
            Notify(nameof(CanChooseSpeechRegion));
            Notify(nameof(CanToggleTranslation));
            Notify(nameof(CanModifyScanRegions));
        }
    }

    /// <summary>
    /// With no game selected, the text tells apart two cases: windows were listed but none is
    /// selected, and nothing was found at all.
    /// </summary>
    public string GameSubline => SelectedGame switch
    {
        not null => $"{LibraryName(SelectedGame.Library)} · çalışıyor",
        null when Games.Count > 0 => "Desteklenen oyun bulunamadı; listeden açık bir pencere seç.",
        _ => "Oyun bulunamadı. Oyunu açıp Yenile'ye bas."
    };
    /// <summary>
    /// With no regions the whole window is scanned; otherwise the text shows enabled regions out of
    /// total, for example "2 / 3 alan etkin".
    /// </summary>
    public string ScanRegionHint => ScanRegions.Count == 0
        ? "Tarama: tüm oyun penceresi"
        : $"Tarama: {ScanRegions.Count(region => region.Enabled)} / {ScanRegions.Count} alan etkin";

    public bool IsTranslationRunning => _pipeline?.IsRunning == true;
    public bool CanScanGames => !_isShuttingDown && !_isScanningGames && !_starting && !_stopping && !IsTranslationRunning;
    /// <summary>
    /// Stopping stays possible during a game scan and without a selected game, as long as
    /// translation is running; starting needs a selected game and no scan in progress.
    /// </summary>
    public bool CanToggleTranslation => !_isShuttingDown && !_starting && !_stopping && (!_isScanningGames || IsTranslationRunning) && (SelectedGame != null || IsTranslationRunning);
    public bool CanModifyScanRegions => SelectedGame != null && !_starting && !_stopping && !_isScanningGames && !IsTranslationRunning;
    /// <summary>
    /// Starting takes precedence over stopping, and stopping over running, when the button text is
    /// chosen.
    /// </summary>
    public string ToggleButtonText => _starting ? "HAZIRLANIYOR…" : _stopping ? "DURDURULUYOR…" : IsTranslationRunning ? "ÇEVİRİYİ DURDUR" : "ÇEVİRİYİ BAŞLAT";

    public string Status
    {
        get => _status;
        // These private setters notify only on a real change, so repeated status updates with the
        // same text cause no UI refresh.
        private set { if (_status == value) return; _status = value; Notify(nameof(Status)); }
    }
    public string Latency
    {
        get => _latency;
        private set { if (_latency == value) return; _latency = value; Notify(nameof(Latency)); }
    }
    public string TranslationRouteStatus
    {
        get => _translationRouteStatus;
        private set { if (_translationRouteStatus == value) return; _translationRouteStatus = value; Notify(nameof(TranslationRouteStatus)); }
    }
    public string HotkeyHint
    {
        get => _hotkeyHint;
        private set { if (_hotkeyHint == value) return; _hotkeyHint = value; Notify(nameof(HotkeyHint)); }
    }
    public string TranslationMode
    {
        get => _translationMode;
        private set { if (_translationMode == value) return; _translationMode = value; Notify(nameof(TranslationMode)); }
    }
}
