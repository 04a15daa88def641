using System.Text.RegularExpressions;

namespace PelreNix.Core.Infrastructure;

/// <summary>
/// Provides settings validation with setting-specific corrections.
/// Validates settings against constraints and suggests corrective actions.
/// </summary>
public static partial class SettingsValidationService
{
    /// <summary>
    /// Validates a setting value and returns detailed error information with corrections.
    /// </summary>
    public static Result<string> ValidateSetting(string settingName, object? value, bool isVrEnabled = false)
    {
        // Unknown keys, null values and malformed hotkeys stop here, so the corrections below only
        // ever see a known key with a non-null value.
        var validationResult = SettingsValidator.ValidateSettingDetailed(settingName, value);
        
        if (!validationResult.IsValid)
        {
            // All collected errors are joined into one line. Any suggestions follow on a new line,
            // for example "Invalid 'x': Unknown setting 'x'".
            var message = string.Join("; ", validationResult.Errors);
            var suggestionText = validationResult.Suggestions.Count > 0
                ? $"\nSuggestions: {string.Join(", ", validationResult.Suggestions)}"
                : "";
            
            return Result<string>.Fail($"Invalid '{settingName}': {message}{suggestionText}");
        }

        // Apply setting-specific corrections
        var correctedValue = ApplySettingSpecificCorrection(settingName, value);
        // The order matters: the VR step receives the already-corrected string, so it sees
        // lowercased booleans and trimmed values rather than the raw input.
        var vrResult = ApplyVrRestrictions(settingName, correctedValue, isVrEnabled);

        // The successful result carries the final string to store, which may differ from what the
        // user typed.
        return Result<string>.Ok(vrResult);
    }

    /// <summary>
    /// Applies setting-specific corrections to normalize values.
    /// </summary>
    private static string ApplySettingSpecificCorrection(string settingName, object? value)
    {
        // ValidateSetting has already rejected null. The empty fallback only covers a ToString()
        // that returns null.
        var valueStr = value?.ToString() ?? string.Empty;

        // Hotkey settings need special handling for "press KEY to interact" format; the TTS hotkey
        // mode is a plain "hold" or "press" value
        if (settingName.Contains("Hotkey", StringComparison.OrdinalIgnoreCase) &&
            !settingName.Equals(AppConstants.SettingKeys.TTSHotkeyMode, StringComparison.OrdinalIgnoreCase))
        {
            // Hotkey is checked first, so a name that also starts with "Enable" or "Use" is
            // normalized as a hotkey, not lowercased as a boolean.
            return NormalizeHotkeyValue(valueStr);
        }

        // Boolean settings (case-insensitive)
        if (settingName.StartsWith("Enable", StringComparison.OrdinalIgnoreCase) ||
            settingName.StartsWith("Use", StringComparison.OrdinalIgnoreCase) ||
            settingName.EndsWith("Enabled", StringComparison.OrdinalIgnoreCase) ||
            settingName.EndsWith("Use", StringComparison.OrdinalIgnoreCase))
        {
            // Only the case changes. "TRUE" becomes "true", but "yes" passes through unconverted.
            return valueStr.ToLowerInvariant();
        }

        // Numeric settings: trim whitespace
        if (settingName.Contains("Ms", StringComparison.OrdinalIgnoreCase) ||
            settingName.Contains("Sensitivity", StringComparison.OrdinalIgnoreCase) ||
            settingName.Contains("Retries", StringComparison.OrdinalIgnoreCase) ||
            settingName.Contains("Capacity", StringComparison.OrdinalIgnoreCase) ||
            settingName.Contains("Enhancement", StringComparison.OrdinalIgnoreCase))
        {
            // This branch and the default both only trim, so which one matches does not change the
            // result.
            return valueStr.Trim();
        }

        // Default: trim whitespace
        return valueStr.Trim();
    }

    /// <summary>
    /// Normalizes hotkey values to canonical "press/hold KEY to interact" format.
    /// </summary>
    private static string NormalizeHotkeyValue(string hotkeyValue)
    {
        // Blank input is returned untouched, including any surrounding whitespace.
        if (string.IsNullOrWhiteSpace(hotkeyValue))
            return hotkeyValue;

        // Match pattern: (press|hold) KEY to interact
        var match = InteractCommandRegex().Match(hotkeyValue);
        // The regex ignores case, so "Press F to interact" is lowercased below. Any other layout
        // is returned exactly as given.
        if (!match.Success)
            return hotkeyValue;

        var action = match.Groups[1].Value.ToLowerInvariant(); // press or hold
        // Only outer whitespace is trimmed. Whitespace inside the key stays, so "press left
        // shift to interact" keeps its inner spaces.
        var key = match.Groups[2].Value.Trim().ToLowerInvariant(); // normalized key

        return $"{action} {key} to interact";
    }

    /// <summary>
    /// Applies VR mode restrictions to settings.
    /// In VR: Forces TTSMode to simple mode, might restrict other enhancement settings.
    /// </summary>
    public static string ApplyVrRestrictions(string settingName, string value, bool isVrEnabled)
    {
        // Outside VR the checks below are inert.

        // In VR, restrict TTS to simple mode (no enhancement)
        if (settingName.Equals(AppConstants.SettingKeys.TTSModeSetting, StringComparison.OrdinalIgnoreCase) && isVrEnabled)
        {
            // TTSMode is compared for equality, while the enhancement checks below match any name
            // that contains the fragment.
            return "simple";
        }

        // In VR, disable complex enhancement features
        if (settingName.Contains("Gradient", StringComparison.OrdinalIgnoreCase) && isVrEnabled)
        {
            return "0"; // No gradient enhancement in VR
        }

        if (settingName.Contains("Sharpen", StringComparison.OrdinalIgnoreCase) && isVrEnabled)
        {
            return "0"; // No sharpening in VR
        }

        if (settingName.Contains("ContrastFactor", StringComparison.OrdinalIgnoreCase) && isVrEnabled)
        {
            return "0"; // No contrast enhancement in VR
        }

        // Every other case returns the input string unchanged.
        return value;
    }

    /// <summary>
    /// The pattern allows one to three modifiers joined by "+" or whitespace and then one key, or a
    /// single key alone. Examples are "hold ctrl + shift + f to interact" and "press numpad 5 to
    /// interact". Keys are limited to a fixed list of keyboard, mouse and gamepad names, and F-keys
    /// run from f1 to f12 only.
    /// </summary>
    [GeneratedRegex(@"^(press|hold)\s+((?:(?:(?:ctrl|control|shift|alt|win|windows|cmd|command)(?:\s*\+\s*|\s+)){1,3}(?:(?:[a-z0-9]|space(?:\s*bar)?|enter|return|escape|esc|tab|shift|left\s+shift|right\s+shift|ctrl|control|left\s+ctrl|right\s+ctrl|alt|left\s+alt|right\s+alt|backspace|delete|insert|home|end|page\s+(?:up|down)|arrow\s+(?:up|down|left|right)|up|down|left|right|f(?:[1-9]|1[0-2])|num(?:pad)?\s+[0-9]|lb|rb|lt|rt|ls|rs|start|select|options|d\s*pad\s+(?:up|down|left|right)|(?:gamepad|button)\s+[abxy]|lmb|rmb|mmb|mouse\s+[1-5]|left\s+mouse(?:\s+button)?|right\s+mouse(?:\s+button)?|middle\s+mouse(?:\s+button)?))|(?:(?:[a-z0-9]|space(?:\s*bar)?|enter|return|escape|esc|tab|shift|left\s+shift|right\s+shift|ctrl|control|left\s+ctrl|right\s+ctrl|alt|left\s+alt|right\s+alt|backspace|delete|insert|home|end|page\s+(?:up|down)|arrow\s+(?:up|down|left|right)|up|down|left|right|f(?:[1-9]|1[0-2])|num(?:pad)?\s+[0-9]|lb|rb|lt|rt|ls|rs|start|select|options|d\s*pad\s+(?:up|down|left|right)|(?:gamepad|button)\s+[abxy]|lmb|rmb|mmb|mouse\s+[1-5]|left\s+mouse(?:\s+button)?|right\s+mouse(?:\s+button)?|middle\s+mouse(?:\s+button)?))))\s+to\s+interact$", System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial Regex InteractCommandRegex();
}
