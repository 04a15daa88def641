/*
 * Builds every on-disk location the program uses, all rooted in a PelreNix folder under the
 * per-user local application data directory. Each property rebuilds its path with Path.Combine on
 * every read, so nothing is cached. The OCR model files sit in the ppocrv5 subfolder of the models
 * directory, while the offline dictionary sits directly in the models directory. EnsureAll creates
 * the folders but none of the files.
 */
using System.Runtime.InteropServices;

namespace PelreNix.Common;

public static class AppPaths
{
    public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    public static string BaseDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "PelreNix");

    public static string DataDir     => BaseDirectory;
    public static string CacheDir    => Path.Combine(BaseDirectory, "Cache");
    public static string ModelsDir   => Path.Combine(BaseDirectory, "Models");
    public static string LogsDir     => Path.Combine(BaseDirectory, "Logs");
    public static string ProfilesDir => Path.Combine(BaseDirectory, "Profiles");
    public static string UpdatesDir  => Path.Combine(BaseDirectory, "Updates");
    public static string IconsDir    => Path.Combine(CacheDir, "Icons");
    public static string CoverDir    => Path.Combine(CacheDir, "Covers");
    public static string SettingsFile => Path.Combine(BaseDirectory, "settings.json");

    public static string PaddleModelsDir  => Path.Combine(ModelsDir, "ppocrv5");
    public static string PaddleDetModel   => Path.Combine(PaddleModelsDir, "det.onnx");
    public static string PaddleRecModel   => Path.Combine(PaddleModelsDir, "rec.onnx");
    public static string PaddleClsModel   => Path.Combine(PaddleModelsDir, "cls.onnx");
    public static string PaddleDictFile   => Path.Combine(PaddleModelsDir, "ppocrv5_dict.txt");
    public static string OfflineDictionaryFile => Path.Combine(ModelsDir, "game-terms.en-tr.json");

    public static void EnsureAll()
    {
        // Directory.CreateDirectory does nothing for a folder that exists and also creates missing
        // parents, so this is repeatable and the list order does not matter. DataDir is left out
        // because it is the same path as BaseDirectory.
        foreach (var d in new[] { BaseDirectory, CacheDir, ModelsDir, LogsDir,
                                  ProfilesDir, UpdatesDir, IconsDir, CoverDir, PaddleModelsDir })
            Directory.CreateDirectory(d);
    }
}
