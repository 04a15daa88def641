/*
 * Holds the option, line and result types that OCR engines and post-processing exchange.
 */
namespace PelreNix.OCR;

/// <summary>
/// Cross-engine recognition options, without leaking engine internals into the engine interface.
/// </summary>
public sealed class OcrOptions
{
    public PreprocessPreset? Preset { get; init; }

    public float DetThreshold { get; init; } = 0.30f;

    public float MinConfidence { get; init; } = 0.60f;

    public int MaxDetSide { get; init; } = 960;

    public int MaxBoxes { get; init; } = 12;

    public int MinBoxHeight { get; init; } = 10;

    public bool UseAngleClassify { get; init; } = true;

    /// <summary>
    /// For example, 8 processors give 4 threads, and 1 processor gives 0, which is raised to 1.
    /// </summary>
    public int MaxThreads { get; init; } = Math.Max(1, Environment.ProcessorCount / 2);

    public string Language { get; init; } = "en";
}

/// <summary>
/// A single recognized text line from OCR.
/// </summary>
public sealed record OcrLine(
    string Text,
    float Confidence,
    int X,
    int Y,
    int W,
    int H,
    string RegionId = "",
    string RegionName = "")
{
    public int Top => Y;

    /// <summary>
    /// Bottom and Right are exclusive edges: with Y=10 and H=5, Bottom is 15.
    /// </summary>
    public int Bottom => Y + H;

    public int Right => X + W;
}

/// <summary>
/// Per-region OCR result.
/// </summary>
public sealed class OcrRegionResult
{
    public required string Engine { get; init; }

    public OcrDeviceKind Device { get; init; }

    public required IReadOnlyList<OcrLine> Lines { get; init; }

    public float AverageConfidence { get; init; }

    public long CaptureCropMs { get; init; }

    public long DetectMs { get; init; }

    public long RecognizeMs { get; init; }

    public long TotalMs { get; init; }

    public int BoxCount { get; init; }

    /// <summary>
    /// Lines are joined with newlines in list order.
    /// </summary>
    public string FullText => string.Join("\n", Lines.Select(l => l.Text));

    /// <summary>
    /// Null for an empty list; on tied confidence the first such line wins, since OrderByDescending
    /// is stable.
    /// </summary>
    public OcrLine? BestLine => Lines.Count == 0 ? null : Lines.OrderByDescending(l => l.Confidence).First();
}
