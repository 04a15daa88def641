using PelreNix.Common;

namespace PelreNix.OCR.Tesseract;

/// <summary>
/// Locates Tesseract language data and the native library on disk.
/// </summary>
public static class TesseractLocator
{
    /// <summary>Finds a tessdata directory that contains at least one .traineddata file.</summary>
    public static string? FindTessDataDir()
    {
        // List order is search priority; the first directory holding a .traineddata file wins.
        var candidates = new List<string>();

        // App-local first so a portable install works without a system Tesseract.
        var baseDir = AppContext.BaseDirectory;
        candidates.Add(Path.Combine(AppPaths.ModelsDir, "tessdata"));
        candidates.Add(AppPaths.ModelsDir);
        candidates.Add(Path.Combine(baseDir, "tessdata"));
        candidates.Add(baseDir);

        // Per-OS install locations.
        if (OperatingSystem.IsWindows())
        {
            candidates.Add(@"C:\Program Files\Tesseract-OCR\tessdata");
            candidates.Add(@"C:\Program Files (x86)\Tesseract-OCR\tessdata");
        }
        else if (OperatingSystem.IsLinux())
        {
            // Distro packages put traineddata under /usr/share/tesseract-ocr/<version>/tessdata.
            foreach (var ver in new[] { "5", "4.00" })
            {
                // "5" is listed before "4.00", so the newer data directory is preferred when both
                // exist.
                candidates.Add($"/usr/share/tesseract-ocr/{ver}/tessdata");
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            // Homebrew prefix (Intel: /usr/local, Apple Silicon: /opt/homebrew).
            candidates.Add("/usr/local/share/tessdata");
            candidates.Add("/opt/homebrew/share/tessdata");
        }

        foreach (var candidate in candidates)
        {
            try
            {
                // Only checks that some .traineddata exists at the top level, not that a
                // particular language is present.
                if (Directory.Exists(candidate) &&
                    Directory.GetFiles(candidate, "*.traineddata").Length > 0)
                {
                    return candidate;
                }
            }
            catch
            {
                // skip and try the next candidate
            }
        }

        // Null when no candidate qualifies; the candidates are not searched recursively.
        return null;
    }

    /// <summary>
    /// True when the native Tesseract library can be resolved for the current platform.
    /// Windows checks the bundled <c>tesseract55.dll</c>; other platforms are assumed to have it.
    /// </summary>
    public static bool NativeAvailable()
    {
        if (OperatingSystem.IsWindows())
        {
            var baseDir = AppContext.BaseDirectory;
            // Any one location suffices, and the file's architecture is not matched against the
            // process.
            return File.Exists(Path.Combine(baseDir, "x64", "tesseract55.dll")) ||
                   File.Exists(Path.Combine(baseDir, "x86", "tesseract55.dll")) ||
                   File.Exists(Path.Combine(baseDir, "tesseract55.dll"));
        }
        // Outside Windows nothing is probed, so a missing native library is not detected here.
        return true;
    }
}
