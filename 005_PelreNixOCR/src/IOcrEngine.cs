using PelreNix.Common;

namespace PelreNix.OCR;

/// <summary>识别后端所在硬件类型。</summary>
public enum OcrDeviceKind
{
    /// <summary>经 CPU 执行。</summary>
    Cpu = 0,

    /// <summary>经 GPU 执行。</summary>
    Gpu = 1,
}

/// <summary>识别后端抽象。</summary>
public interface IOcrEngine : IAsyncDisposable
{
    /// <summary>后端名称标识。</summary>
    string Name { get; }

    /// <summary>会话当前绑定的设备类型。</summary>
    OcrDeviceKind Device { get; }

    /// <summary>识别帧中指定矩形区域的裁剪图。</summary>
    Task<OcrRegionResult> RecognizeAsync(FrameBuffer frame, int x, int y, int w, int h, OcrOptions options, CancellationToken ct);
}
