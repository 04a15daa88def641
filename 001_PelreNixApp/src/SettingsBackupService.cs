using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PelreNix.Common;
using PelreNix.Storage;

namespace PelreNix.App;

/// <summary>
/// Writes and restores the settings the view model stores and the game scan profiles. The DeepL
/// key lives in the Windows credential store and is never part of a backup.
/// </summary>
internal static class SettingsBackupService
{
    private const string BackupFormat = "quadarel-settings/1";

    /// <summary>
    /// Every key the view model stores through SettingsStore; a restore writes no other key.
    /// </summary>
    private static readonly string[] SettingKeys =
    [
        "global_hotkey", "speech_enabled", "translation_provider", "history_enabled",
        "history_retention_days", "overlay_text_scale", "overlay_high_contrast", "welcome_completed"
    ];

    /// <summary>
    /// The names GetScanRegionProfilePath gives: a SHA-256 in upper-case hex. Nothing else is read from
    /// or written to the profiles folder.
    /// </summary>
    private static readonly Regex ProfileFileName = new("^scan-[0-9A-F]{64}\\.json$", RegexOptions.CultureInvariant);

    public static async Task ExportAsync(string path, Database database)
    {
        var store = new SettingsStore(database);
        var settings = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in SettingKeys)
            if (await store.GetAsync(key) is { } json) settings[key] = json;

        var profiles = new Dictionary<string, string>(StringComparer.Ordinal);
        if (Directory.Exists(AppPaths.ProfilesDir))
        {
            foreach (var file in Directory.EnumerateFiles(AppPaths.ProfilesDir, "scan-*.json"))
            {
                var name = Path.GetFileName(file);
                if (ProfileFileName.IsMatch(name)) profiles[name] = await File.ReadAllTextAsync(file);
            }
        }

        var backup = new QuadarelSettingsBackup(BackupFormat, DateTime.UtcNow.ToString("o"), settings, profiles);
        await File.WriteAllTextAsync(path,
            JsonSerializer.Serialize(backup, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    /// <summary>
    /// Returns how many settings and profiles were restored. A file that is not a settings backup
    /// throws InvalidDataException; unreadable JSON throws JsonException.
    /// </summary>
    public static async Task<int> ImportAsync(string path, Database database)
    {
        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(path));
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(nameof(QuadarelSettingsBackup.Format), out var format)
            || format.ValueKind != JsonValueKind.String || format.GetString() != BackupFormat)
            throw new InvalidDataException("Dosya bir Quadarel ayar yedeği değil.");
        var backup = root.Deserialize<QuadarelSettingsBackup>()!;

        var settings = (backup.Settings ?? [])
            .Where(pair => SettingKeys.Contains(pair.Key, StringComparer.Ordinal))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        await new SettingsStore(database).SetManyAsync(settings);

        var restored = settings.Count;
        foreach (var (name, json) in backup.Profiles ?? [])
        {
            if (!ProfileFileName.IsMatch(name)) continue;
            Directory.CreateDirectory(AppPaths.ProfilesDir);
            await File.WriteAllTextAsync(Path.Combine(AppPaths.ProfilesDir, name), json);
            restored++;
        }
        return restored;
    }
}
