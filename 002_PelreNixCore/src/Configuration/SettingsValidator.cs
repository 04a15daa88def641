/*
 * Checks one setting name and value before the value is accepted, and lists the known settings by
 * category for display. ValidateSettingDetailed first rejects names that Constants.DefaultValues
 * does not recognize, then rejects a null value. After that it picks one of two checks by the
 * name: settings whose name contains "Hotkey" go through IsValidHotkeyFormat, and every other
 * setting is only limited in length. Each outcome comes back as a ValidationResult with the error
 * messages and any name suggestion, and nothing is stored between calls.
 */
namespace PelreNix.Core.Configuration;

/// <summary>
/// Provides validation logic for configuration values.
/// Includes bounds checking and VR mode restrictions.
/// </summary>
public static class SettingsValidator
{
    /// <summary>
    /// Get valid setting names with display names by category.
    /// </summary>
    public static IReadOnlyDictionary<string, string[]> GetValidSettingsByCategory()
    {
        // Builds a new dictionary on every call, mapping a category label to display strings. Each
        // string is a setting key followed by a hint in parentheses, taken from inline text or
        // from an AppConstants.UI value. The VR group's second entry uses
        // Formatting.FormatCaptureMonitor as the whole string. The validation methods below do not
        // read this catalogue.
        return new Dictionary<string, string[]>
        {
            ["General"] =
            [
                $"{AppConstants.SettingKeys.EnableOcr} (enable OCR)",
                $"{AppConstants.SettingKeys.EnableTts} (enable text-to-speech)",
                $"{AppConstants.SettingKeys.EnableOcrSpaceFallback} (use online OCR fallback)",
                $"{AppConstants.SettingKeys.TTSHotkeyMode} (hold or press hotkey for TTS)",
                $"{AppConstants.SettingKeys.DebugMode} (enable debug/verbose logging)",
                $"{AppConstants.SettingKeys.DelayCaptureMs} (delay before capture in ms)",
                $"{AppConstants.SettingKeys.RepeatDelayMs} (minimum ms between repeated captures)",
            ],
            ["Translation"] =
            [
                $"{AppConstants.SettingKeys.Translate} (enable translation)",
                $"{AppConstants.SettingKeys.TargetLang} ({AppConstants.UI.TranslationTargetDisplay})",
                $"{AppConstants.SettingKeys.AutoTargetSelection} (automatically match selected speech voice)",
                $"{AppConstants.SettingKeys.TranslationRetries} (translation HTTP retry attempts)",
            ],
            ["VR"] =
            [
                $"{AppConstants.SettingKeys.IsVr} (enable VR mode)",
                Formatting.FormatCaptureMonitor,
            ],
            ["Capture"] =
            [
                $"{AppConstants.SettingKeys.AutoMergeOcr} ({AppConstants.UI.AutoMergeOcrFormat})",
                $"{AppConstants.SettingKeys.CaptureTrigger} ({AppConstants.UI.CaptureTriggerOptionsDisplay})",
                $"{AppConstants.SettingKeys.HotkeyCapture} ({AppConstants.UI.HotkeyCaptureDisplay})",
                $"{AppConstants.SettingKeys.HotkeyHwnd} ({AppConstants.UI.HotkeyHwndDisplay})",
                $"{AppConstants.SettingKeys.HotkeyMouseDrag} ({AppConstants.UI.HotkeyMouseDragDisplay})",
                $"{AppConstants.SettingKeys.HotkeyLastSelection} ({AppConstants.UI.HotkeyLastSelectionDisplay})",
            ],
            ["Caching"] =
            [
                $"{AppConstants.SettingKeys.UiaCacheTtlSeconds} ({AppConstants.UI.UiaCacheTtlSecondsDisplay})",
                $"{AppConstants.SettingKeys.WinEventHookTtlSeconds} ({AppConstants.UI.WinEventHookTtlSecondsDisplay})",
                $"{AppConstants.SettingKeys.OcrCacheCapacity} ({AppConstants.UI.OcrCacheCapacityDisplay})",
                $"{AppConstants.SettingKeys.TranslationCacheCapacity} ({AppConstants.UI.TranslationCacheCapacityDisplay})",
                $"{AppConstants.SettingKeys.ScreenDiffCacheCapacity} ({AppConstants.UI.ScreenDiffCacheCapacityDisplay})",
                $"{AppConstants.SettingKeys.CacheBackend} (in-memory, redis, or both)",
            ],
            ["Pipeline"] =
            [
                $"{AppConstants.SettingKeys.OcrTimeoutMs} (OCR timeout in ms)",
                $"{AppConstants.SettingKeys.AdaptivePollingMs} ({AppConstants.UI.AdaptivePollingMsDisplay})",
                $"{AppConstants.SettingKeys.ScreenDiffThreshold} (0-100, visual change detection sensitivity)",
                $"{AppConstants.SettingKeys.EnableUiaSnapshot} (Windows UIAutomation snapshot capture)",
                $"{AppConstants.SettingKeys.UiaDebounceMs} (UIA event debounce in ms)",
                $"{AppConstants.SettingKeys.UiaWaitBeforeCaptureMs} (delay before capture in ms)",
                $"{AppConstants.SettingKeys.EnableWinEventHook} (Windows Event Hook subscription)",
                $"{AppConstants.SettingKeys.EventHookDebounceMs} (Event Hook debounce in ms)",
                $"{AppConstants.SettingKeys.AutoAdjustPipelineLatency} (automatically adjust debounce/poll delays)",
            ],
            ["OCR"] =
            [
                $"{AppConstants.SettingKeys.OcrMaxConcurrentEngines} (parallel OCR engine quota)",
                $"{AppConstants.SettingKeys.OcrGradientEnhancement} (gradient removal 0-100)",
                $"{AppConstants.SettingKeys.OcrIntensity} (OCR enhancement intensity 0-100)",
                $"{AppConstants.SettingKeys.OcrPreferredEngine} (auto or specific engine)",
                $"{AppConstants.SettingKeys.OcrDisabledEngines} (comma-separated list)",
                $"{AppConstants.SettingKeys.OcrAutoScale} (auto-scale for readability)",
                $"{AppConstants.SettingKeys.OcrSharpenAmount} ({AppConstants.UI.OcrSharpenAmountDisplay})",
                $"{AppConstants.SettingKeys.OcrContrastFactor} (contrast multiplier)",
            ],
            ["TTS"] =
            [
                $"{AppConstants.SettingKeys.TTSMode} (simple, enhanced, auto)",
                $"{AppConstants.SettingKeys.TTSEnhancementStrength} (auto mode threshold 1.0-4.0)",
                $"{AppConstants.SettingKeys.TTSMinToxicityThreshold} (toxicity detection threshold 0.5-5.0)",
                $"{AppConstants.SettingKeys.TTSLowToxicityEnhancement} ({AppConstants.UI.TTSLowToxicityEnhancementDisplay})",
            ],
        };
    }

    /// <summary>
    /// Validate a setting value with detailed error information.
    /// Supports normalized key names (case-insensitive) for flexibility.
    /// </summary>
    public static ValidationResult ValidateSettingDetailed(string settingName, object? value)
    {
        var errors = new List<string>();
        var suggestions = new List<string>();

        // An unknown name ends validation here, before the value is looked at, so an unknown name
        // with a null value reports only the unknown name.
        if (!Constants.DefaultValues.IsValidKey(settingName))
        {
            var validKeys = Constants.DefaultValues.GetAllKeys().ToList();
            // The only suggestion offered is a known key that equals the given name when case is
            // ignored. A name with a typo, such as a missing letter, gets the error but no
            // suggestion.
            var closestMatch = validKeys.FirstOrDefault(k => k.Equals(settingName, StringComparison.OrdinalIgnoreCase));
            if (closestMatch != null)
                suggestions.Add($"Did you mean '{closestMatch}'?");

            errors.Add($"Unknown setting '{settingName}'");
            return new ValidationResult { IsValid = false, Errors = errors, Suggestions = suggestions };
        }

        // Null is refused for every known setting, while an empty string still passes the
        // non-hotkey branch below.
        if (value == null)
        {
            errors.Add($"{settingName} cannot be null");
            return new ValidationResult { IsValid = false, Errors = errors, Suggestions = suggestions };
        }

        // ToString may return null for some types, so the fallback lets the format and length
        // checks run on an empty string instead.
        var valueStr = value.ToString() ?? string.Empty;

        // Special handling for hotkey settings (validate format, not just presence); the TTS hotkey
        // mode holds "hold" or "press", not a hotkey phrase
        if (settingName.Contains("Hotkey", StringComparison.OrdinalIgnoreCase) &&
            !settingName.Equals(AppConstants.SettingKeys.TTSHotkeyMode, StringComparison.OrdinalIgnoreCase))
        {
            // Whitespace-only values get their own message here, so IsValidHotkeyFormat only ever
            // sees text with a visible character.
            if (string.IsNullOrWhiteSpace(valueStr))
                errors.Add("Hotkey value cannot be empty");
            else if (!IsValidHotkeyFormat(valueStr))
                errors.Add("Hotkey must be in 'press KEY to interact' or 'hold KEY to interact' format");
        }
        else
        {
            // Generic validation for non-hotkey settings
            // Empty strings are valid (disabled state)
            // Connection strings and URLs are secured and not normalized

            // Basic validation: length check only (prevent extreme sizes)
            if (valueStr.Length > 4096)
            {
                // The limit is inclusive: a 4096-character value passes, and a 4097-character
                // value adds this error with its actual length.
                errors.Add($"Value is too long ({valueStr.Length} chars, max 4096)");
            }
        }

        // Validity depends only on whether any error was added, and for a known name the
        // Suggestions list stays empty.
        return new ValidationResult { IsValid = errors.Count == 0, Errors = errors, Suggestions = suggestions };
    }

    /// <summary>
    /// Validate hotkey format: "(press|hold) KEY to interact"
    /// </summary>
    private static bool IsValidHotkeyFormat(string hotkeyValue)
    {
        if (string.IsNullOrWhiteSpace(hotkeyValue))
            return false;

        // Lowercasing makes the word comparisons below accept "Press F To Interact". The value the
        // caller holds is not changed.
        var normalized = hotkeyValue.Trim().ToLowerInvariant();

        // Must match pattern: (press|hold) KEY to interact
        var parts = normalized.Split(' ');
        // Three words is the minimum for the prefix plus the two-word tail. This check also stops
        // parts[^2] from indexing before the array's start when the text is a single word. With
        // exactly three words, such as "press to interact", the key slice below is empty and the
        // method returns false.
        if (parts.Length < 3)
            return false;

        // First word must be press or hold
        if (!parts[0].Equals("press", StringComparison.OrdinalIgnoreCase) &&
            !parts[0].Equals("hold", StringComparison.OrdinalIgnoreCase))
            return false;

        // Last two words must be "to interact"
        if (parts[^2] != "to" || parts[^1] != "interact")
            return false;

        // Middle can be: "KEY" or "CTRL+KEY" or "CTRL+SHIFT+KEY" etc.
        var keyPart = string.Join(" ", parts[1..^2]);
        // The key part is everything between the first word and the last two, rejoined with single
        // spaces. For "press ctrl+F to interact", the parts are press, ctrl+f, to and interact, so
        // the slice is ctrl+f and the result is true. Split keeps empty words, so "hold  f to
        // interact" with two spaces gives a key part of " f", which still counts as present. Key
        // names themselves are not checked.
        return !string.IsNullOrWhiteSpace(keyPart) && keyPart.Length >= 1;
    }

    /// <summary>
    /// A plain settable result. Errors and Suggestions start as empty lists, so a result built
    /// without them still reads with a Count of zero.
    /// </summary>
    public class ValidationResult
    {
        public bool IsValid { get; set; }
        public IReadOnlyList<string> Errors { get; set; } = [];
        public IReadOnlyList<string> Suggestions { get; set; } = [];
    }
}
