/*
 * Exports a settings backup from one temporary database and imports it into another. Along the way
 * it checks that the API key never reaches the file, and that a hand-edited unknown key or
 * path-escaping profile name is skipped on import. A second test feeds files that are not settings
 * backups and expects the import to throw.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelreNix.App;
using PelreNix.Common;
using PelreNix.Storage;

namespace PelreNix.Tests.App;

/// <summary>
/// Tests in the "AppPaths" collection share the app folders, so xUnit runs them one after another
/// rather than in parallel.
/// </summary>
[Collection("AppPaths")]
public class SettingsBackupTests
{
    [Fact]
    public async Task Backup_restores_known_settings_and_profiles_into_another_database()
    {
        using var appData = new TempAppData();
        await using var from = await TempDatabase.OpenAsync();
        await using var to = await TempDatabase.OpenAsync();
        await new SettingsStore(from.Db).SetManyAsync(new Dictionary<string, string>
        {
            ["translation_provider"] = "\"offline\"",
            ["history_retention_days"] = "30",
            ["deepl_api_key"] = "\"secret-key\""
        });
        // A random hashed name keeps this profile from colliding with any profile file already in
        // the folder.
        var profileName = $"scan-{Convert.ToHexString(SHA256.HashData(Guid.NewGuid().ToByteArray()))}.json";
        var profilePath = Path.Combine(AppPaths.ProfilesDir, profileName);
        Directory.CreateDirectory(AppPaths.ProfilesDir);
        File.WriteAllText(profilePath, "{\"Regions\":[]}");
        var backupPath = Path.Combine(from.Folder, "backup.json");

        await SettingsBackupService.ExportAsync(backupPath, from.Db);
        // The profile is deleted here, so finding it again after the import proves the import
        // wrote it back.
        File.Delete(profilePath);
        Assert.DoesNotContain("secret-key", File.ReadAllText(backupPath));
        // A hand-edited backup: an unknown key and a name outside the profile form are not written.
        var backup = JsonNode.Parse(File.ReadAllText(backupPath))!;
        backup["Settings"]!["unknown_key"] = "1";
        backup["Profiles"]!["../escape.json"] = "{}";
        File.WriteAllText(backupPath, backup.ToJsonString());
        var restored = await SettingsBackupService.ImportAsync(backupPath, to.Db);

        // The count is three: the two known settings plus one profile, since the unknown key and
        // the escaping name are skipped and the API key was never exported.
        Assert.Equal(3, restored);
        var settings = new SettingsStore(to.Db);
        Assert.Equal("\"offline\"", await settings.GetAsync("translation_provider"));
        Assert.Equal("30", await settings.GetAsync("history_retention_days"));
        Assert.Null(await settings.GetAsync("unknown_key"));
        Assert.Equal("{\"Regions\":[]}", File.ReadAllText(profilePath));
        Assert.False(File.Exists(Path.Combine(AppPaths.BaseDirectory, "escape.json")));
    }

    /// <summary>
    /// The three files are a glossary export, a JSON array and truncated JSON. Only the truncated
    /// one surfaces the parser's own JsonException; the other two are rejected as
    /// InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("{\"format\":\"quadarel-glossary/2\",\"scopeKind\":\"global\",\"entries\":[]}", typeof(InvalidDataException))]
    [InlineData("[]", typeof(InvalidDataException))]
    [InlineData("{\"Format\":\"quadarel-settings/1\",", typeof(JsonException))]
    public async Task Import_refuses_a_file_that_is_no_settings_backup(string json, Type expected)
    {
        await using var temp = await TempDatabase.OpenAsync();
        var path = Path.Combine(temp.Folder, "foreign.json");
        File.WriteAllText(path, json);

        Assert.IsAssignableFrom(expected, await Record.ExceptionAsync(() => SettingsBackupService.ImportAsync(path, temp.Db)));
    }
}
