using System.Diagnostics;
using PelreNix.Core.Detection;

namespace PelreNix.Core;

/// <summary>
/// Lists the installed Steam and Epic games that are running now, then the other processes with a
/// visible main window as "manual" entries. This program itself is never listed.
/// </summary>
public sealed class GameDetectionService
{
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private readonly string[]? _steamFolders;
    private readonly string? _epicManifestsFolder;

    /// <summary>
    /// Steam's folder comes from the registry and Epic's manifests from ProgramData on every scan.
    /// </summary>
    public GameDetectionService() { }

    /// <summary>
    /// Reads the given Steam folders (each holding steamapps) and Epic manifests folder instead.
    /// </summary>
    public GameDetectionService(IEnumerable<string> steamFolders, string epicManifestsFolder)
    {
        _steamFolders = [.. steamFolders];
        _epicManifestsFolder = epicManifestsFolder;
    }

    public Task<IReadOnlyList<GameCandidate>> ScanAllAsync(CancellationToken ct) => Task.Run(() => Scan(ct), ct);

    private IReadOnlyList<GameCandidate> Scan(CancellationToken ct)
    {
        var installed = GameLibraries.ReadSteam(_steamFolders ?? GameLibraries.SteamFolders())
            .Concat(GameLibraries.ReadEpic(_epicManifestsFolder ?? GameLibraries.EpicManifestsFolder))
            .Select(game => game with { InstallDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(game.InstallDir)) + Path.DirectorySeparatorChar })
            .ToList();
        // A game may run several processes from its folder; the one with a main window stands for it.
        var games = new Dictionary<string, (GameCandidate Game, bool HasWindow)>();
        var manual = new List<GameCandidate>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                ct.ThrowIfCancellationRequested();
                if (process.Id == Environment.ProcessId) continue;
                var exePath = ExePath(process);
                bool hasWindow = process.MainWindowHandle != 0;
                var game = exePath is null ? null
                    : installed.FirstOrDefault(g => exePath.StartsWith(g.InstallDir, PathComparison));
                if (game is not null)
                {
                    if (!games.TryGetValue(game.Id, out var seen) || hasWindow && !seen.HasWindow)
                        games[game.Id] = (new GameCandidate(game.Id, game.Name, game.Library, exePath!, process.Id), hasWindow);
                }
                else if (hasWindow && process.MainWindowTitle is { Length: > 0 } title)
                {
                    // A protected process hides its path; its name still tells windows apart.
                    exePath ??= process.ProcessName;
                    manual.Add(new GameCandidate("manual:" + exePath, title, "manual", exePath, process.Id));
                }
            }
        }
        return [.. games.Values.Select(entry => entry.Game).OrderBy(game => game.Name, StringComparer.CurrentCultureIgnoreCase),
            .. manual.OrderBy(game => game.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// Null when the process has exited or its module is out of reach (access denied).
    /// </summary>
    private static string? ExePath(Process process)
    {
        try { return process.MainModule?.FileName; }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { return null; }
    }
}
