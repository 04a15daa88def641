using System.Runtime.InteropServices;
using OpenCvSharp;
using PelreNix.Common;

namespace PelreNix.Tests;

/// <summary>
/// Points AppPaths at a fresh temporary folder until disposed: on Linux the local application data
/// folder follows XDG_DATA_HOME, read on each call.
/// </summary>
public sealed class TempAppData : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public string Folder { get; } = Directory.CreateTempSubdirectory("pelrenix-").FullName;

    public TempAppData() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);

    /// <summary>Copies the models tests/run fetched into the folder under the names AppPaths expects.</summary>
    public void AddPaddleModels()
    {
        var source = Environment.GetEnvironmentVariable("PELRENIX_TEST_MODELS");
        Assert.False(string.IsNullOrEmpty(source), "PELRENIX_TEST_MODELS is unset; bash tests/run fetches the models and sets it.");
        Directory.CreateDirectory(AppPaths.PaddleModelsDir);
        File.Copy(Path.Combine(source, "ch_PP-OCRv4_det_infer.onnx"), AppPaths.PaddleDetModel);
        File.Copy(Path.Combine(source, "ch_PP-OCRv4_rec_infer.onnx"), AppPaths.PaddleRecModel);
        File.Copy(Path.Combine(source, "ch_ppocr_mobile_v2.0_cls_infer.onnx"), AppPaths.PaddleClsModel);
        File.Copy(Path.Combine(source, "ppocr_keys_v1.txt"), AppPaths.PaddleDictFile);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        Directory.Delete(Folder, true);
    }

    /// <summary>OpenCvSharp's native runtime is served for Linux x64 only.</summary>
    public static void SkipWithoutOpenCv()
        => Skip.IfNot(RuntimeInformation.ProcessArchitecture == Architecture.X64,
            "OpenCvSharp has no native runtime for this machine's architecture.");

    /// <summary>A white BGRA frame with one line of black text, its baseline starting at (x, y).</summary>
    public static FrameBuffer RenderLine(string text, int x, int y)
    {
        using var mat = new Mat(240, 640, MatType.CV_8UC4, Scalar.All(255));
        Cv2.PutText(mat, text, new Point(x, y), HersheyFonts.HersheySimplex, 1.0, Scalar.Black, 2, LineTypes.AntiAlias);
        var frame = new FrameBuffer(mat.Width, mat.Height);
        Marshal.Copy(mat.Data, frame.Pixels, 0, frame.Pixels.Length);
        return frame;
    }
}

/// <summary>Tests that change XDG_DATA_HOME run alone.</summary>
[CollectionDefinition("AppPaths", DisableParallelization = true)]
public sealed class AppPathsCollection;
