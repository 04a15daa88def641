/*
 * Immutable records hold positioned overlay text and pipeline status; Idle is a shared status with
 * zero timings and confidence.
 */
namespace PelreNix.Core;

/// <summary>
/// Source text and region fields default to empty strings, so callers need supply only text and
/// bounds.
/// </summary>
public sealed record OverlayText(
    string Text,
    int X,
    int Y,
    int Width,
    int Height,
    string SourceText = "",
    string RegionId = "",
    string RegionName = "");

public sealed record PipelineStatus(
    string State,
    long CaptureMs,
    long OcrMs,
    long TranslationMs,
    float Confidence,
    string Detail,
    int QueuedCount = 0,
    string ReasonCode = "",
    long QueueWaitMs = 0,
    long EngineMs = 0,
    bool FromCache = false,
    string TranslationRoute = "",
    bool CacheAvailable = true)
{
    /// <summary>
    /// Before the pipeline has reported anything.
    /// </summary>
    public static PipelineStatus Idle { get; } = new("Idle", 0, 0, 0, 0f, "");
}
