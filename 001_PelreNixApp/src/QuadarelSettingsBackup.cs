/*
 * Holds one settings backup: a format tag, creation time, settings and profiles.
 */
namespace PelreNix.App;

internal sealed record QuadarelSettingsBackup(
    string Format,
    string CreatedUtc,
    Dictionary<string, string> Settings,
    Dictionary<string, string> Profiles);
