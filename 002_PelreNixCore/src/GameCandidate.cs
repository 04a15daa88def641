namespace PelreNix.Core;

/// <summary>
/// A running game or window the user can pick. Library is "steam", "epic" or "manual". Steam and
/// Epic Ids come from the library ("steam:&lt;appid&gt;", "epic:&lt;AppName&gt;"), so an installed
/// game keeps its Id across launches; a manual entry's Id is built from its executable path.
/// </summary>
public sealed record GameCandidate(string Id, string Name, string Library, string ExePath, int? ProcessId)
{
    /// <summary>
    /// Window titles repeat between programs, so a manual entry also names its executable.
    /// </summary>
    public string DisplayName => Library == "manual" ? $"{Name} ({Path.GetFileName(ExePath)})" : Name;
}
