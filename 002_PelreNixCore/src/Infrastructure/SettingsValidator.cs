/*
 * Decides whether a setting name and value may be accepted, and supplies the catalogue of known
 * settings grouped by category. SettingsValidationService in this namespace calls
 * ValidateSettingDetailed first. It normalizes the value only when the result is valid, and
 * otherwise joins the errors and suggestions into one failure message. Validation runs as a fixed
 * sequence: the name is checked against Constants.DefaultValues, a null value is refused, and the
 * last check depends on whether the name contains "Hotkey". No state is kept, so the methods can
 * be called in any order.
 */
using System.Text.RegularExpressions;

namespace PelreNix.Core.Infrastructure;

/// <summary>
/// Provides validation logic for configuration values.
/// Includes bounds checking and VR mode restrictions.
/// </summary>
/// <remarks>
/// This class encapsulates the validation rules for settings and VR mode logic.
/// Can be tested independently without file I/O or user prompts.
/// </remarks>
public static class SettingsValidator
{
    /// <summary>
    /// Get valid setting names with display names by category.
    /// Settings are organized by their configuration role.
    /// </summary>
    public static IReadOnlyDictionary<string, string[]> GetValidSettingsByCategory()
    {
        // A fresh dictionary is returned on each call; it pairs category labels with strings made
        // of a setting key and a parenthesized hint. The hint comes from inline text or an
        // AppConstants.UI value, except the VR group's Formatting.FormatCaptureMonitor entry,
        // which stands as the whole string. Nothing in the validation path below reads this list.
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
        // Both lists are passed into the result as they are, so callers see messages in the order
        // the branches added them.
        var errors = new List<string>();
        var suggestions = new List<string>();

        // Validation of the value only starts for a recognized name; otherwise the method returns
        // here with a single error, whatever the value is.
        if (!Constants.DefaultValues.IsValidKey(settingName))
        {
            var validKeys = Constants.DefaultValues.GetAllKeys().ToList();
            // A suggestion appears only when a known key matches the name apart from letter case;
            // any other misspelling yields just the "Unknown setting" error.
            var closestMatch = validKeys.FirstOrDefault(k => k.Equals(settingName, StringComparison.OrdinalIgnoreCase));
            if (closestMatch != null)
                suggestions.Add($"Did you mean '{closestMatch}'?");

            errors.Add($"Unknown setting '{settingName}'");
            return new ValidationResult { IsValid = false, Errors = errors, Suggestions = suggestions };
        }

        // A null value fails for every known setting, whereas an empty string is allowed by the
        // generic branch below.
        if (value == null)
        {
            errors.Add($"{settingName} cannot be null");
            return new ValidationResult { IsValid = false, Errors = errors, Suggestions = suggestions };
        }

        // Because ToString can yield null, the empty-string fallback keeps the format and length
        // checks from working on null.
        var valueStr = value.ToString() ?? string.Empty;

        // Special handling for hotkey settings (validate format, not just presence); the TTS hotkey
        // mode holds "hold" or "press", not a hotkey phrase
        if (settingName.Contains("Hotkey", StringComparison.OrdinalIgnoreCase) &&
            !settingName.Equals(AppConstants.SettingKeys.TTSHotkeyMode, StringComparison.OrdinalIgnoreCase))
        {
            // Blank hotkey text is caught first with its own message, so the format check only
            // runs on text that has a visible character.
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
                // A value of exactly 4096 characters passes; at 4097 this error is added with the
                // real length, for example "4097 chars".
                errors.Add($"Value is too long ({valueStr.Length} chars, max 4096)");
            }
        }

        // An empty error list is the sole condition for validity; a known name never carries
        // suggestions here.
        return new ValidationResult { IsValid = errors.Count == 0, Errors = errors, Suggestions = suggestions };
    }

    /// <summary>
    /// Validate hotkey format: "(press|hold) KEY to interact"
    /// </summary>
    private static bool IsValidHotkeyFormat(string hotkeyValue)
    {
        // Blank text is turned away before splitting, so the word checks below never run on an
        // empty string.
        if (string.IsNullOrWhiteSpace(hotkeyValue))
            return false;

        // Trimming drops spaces at the ends and lowercasing lets "Hold Q To Interact" match the
        // word checks; the caller's value is left as it was.
        var normalized = hotkeyValue.Trim().ToLowerInvariant();
        
        // Must match pattern: (press|hold) KEY to interact
        var parts = normalized.Split(' ');
        // Fewer than three words cannot hold a press or hold word plus "to interact". The check
        // also keeps parts[^2] in range when there is only one word. "hold to interact" passes
        // this check but leaves no key words, so it fails at the end.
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
        // For "hold shift+e to interact", the words are hold, shift+e, to and interact, and the
        // middle slice shift+e makes the result true. Split on one space keeps empty entries, so a
        // doubled space gives a key part such as " e", which is still accepted. Which key is named
        // is not checked.
        return !string.IsNullOrWhiteSpace(keyPart) && keyPart.Length >= 1;
    }

    /// <summary>
    /// A mutable holder for one validation outcome. The list properties default to empty, so Count
    /// can be read even if they are never assigned.
    /// </summary>
    public class ValidationResult
    {
        /// <summary>
        /// Every result built above sets this to false when an error was added and true only when
        /// the error list is empty.
        /// </summary>
        public bool IsValid { get; set; }
        public IReadOnlyList<string> Errors { get; set; } = [];
        public IReadOnlyList<string> Suggestions { get; set; } = [];
    }
}
