/*
 * Builds fake Steam and Epic libraries under a temporary folder, with broken manifests mixed in.
 * It starts a copy of /bin/sleep inside one game's install folder so it looks like a running game.
 * Then it expects GameDetectionService to list only that game, with its executable path and
 * process id.
 */
using System.Diagnostics;
using PelreNix.Core;

namespace PelreNix.Tests.Detection;

public class GameDetectionTests
{
    /// <summary>
    /// A copy of /bin/sleep running from one install folder is the running game; the other
    /// library's game and the idle ones stay unlisted, and the broken manifests are skipped.
    /// </summary>
    [Theory]
    [InlineData("steam", "steam:10", "Running Steam Game")]
    [InlineData("epic", "epic:RunEpic", "Running Epic Game")]
    public async Task Scan_lists_only_the_running_library_game(string library, string id, string name)
    {
        // The test depends on /bin/sleep and ends quietly on other systems.
        if (!OperatingSystem.IsLinux()) return;
        var root = Directory.CreateTempSubdirectory("pelrenix-games-").FullName;
        Process? game = null;
        try
        {
            string steam = Path.Combine(root, "Steam"), library2 = Path.Combine(root, "Library2"), epic = Path.Combine(root, "Manifests");
            // libraryfolders.vdf points at a second library; backslashes are doubled because VDF
            // strings escape them.
            Write(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
                $"\"libraryfolders\"\n{{\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{library2.Replace(@"\", @"\\")}\"\n\t}}\n}}\n");
            Write(Path.Combine(library2, "steamapps", "appmanifest_10.acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\t\"10\"\n\t\"name\"\t\t\"Running Steam Game\"\n\t\"installdir\"\t\t\"RunSteam\"\n}\n");
            Write(Path.Combine(steam, "steamapps", "appmanifest_20.acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\t\"20\"\n\t\"name\"\t\t\"Idle Steam Game\"\n\t\"installdir\"\t\t\"IdleSteam\"\n}\n");
            // This manifest is cut off mid-record. Broken.item is likewise cut off, and both must
            // be skipped without failing the scan.
            Write(Path.Combine(steam, "steamapps", "appmanifest_30.acf"), "\"AppState\"\n{\n\t\"appid\"\t\t\"30\"");
            Write(Path.Combine(epic, "Run.item"), $$"""{"AppName":"RunEpic","DisplayName":"Running Epic Game","InstallLocation":"{{Path.Combine(root, "Epic", "RunEpic")}}"}""");
            Write(Path.Combine(epic, "Idle.item"), $$"""{"AppName":"IdleEpic","DisplayName":"Idle Epic Game","InstallLocation":"{{Path.Combine(root, "Epic", "IdleEpic")}}"}""");
            Write(Path.Combine(epic, "Broken.item"), """{"AppName":"Broken","DisplayName":""");

            var folder = library == "steam" ? Path.Combine(library2, "steamapps", "common", "RunSteam") : Path.Combine(root, "Epic", "RunEpic");
            var exe = Path.Combine(folder, "game");
            Directory.CreateDirectory(folder);
            // A renamed copy of sleep gives a real process whose executable lies inside the
            // install folder.
            File.Copy("/bin/sleep", exe);
            game = Process.Start(exe, "60");

            var found = await new GameDetectionService([steam], epic).ScanAllAsync(CancellationToken.None);

            // Entries from the "manual" library are excluded before Assert.Single, so exactly one
            // library game must be found, matching id, name, library, path and pid.
            Assert.Equal(new GameCandidate(id, name, library, exe, game.Id), Assert.Single(found, g => g.Library != "manual"));
        }
        finally
        {
            // The process is killed before the folder is deleted, since the running executable
            // lives inside it.
            game?.Kill();
            game?.WaitForExit();
            Directory.Delete(root, true);
        }
    }

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }
}
