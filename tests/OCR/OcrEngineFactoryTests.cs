/*
 * Exercises OcrEngineFactory. It reads a rendered line with Tesseract and with the "auto" choice,
 * which loads PP-OCRv5 from the test models, and checks that line boxes come back in frame
 * coordinates. It also checks which engine Create loads, or the detail it reports, for missing
 * models, the Windows engine off Windows and a GPU request falling back to CPU.
 */
using PelreNix.Common;
using PelreNix.OCR;
using Serilog.Core;

namespace PelreNix.Tests.OCR;

[Collection("AppPaths")]
public class OcrEngineFactoryTests
{
    /// <summary>
    /// Skipped when OpenCV cannot be loaded on this machine.
    /// </summary>
    [SkippableTheory]
    [InlineData("tesseract", "Tesseract")]
    [InlineData("auto", "PP-OCRv5")]
    public async Task Engine_reads_a_rendered_line_in_frame_coordinates(string selection, string engineName)
    {
        TempAppData.SkipWithoutOpenCv();
        using var appData = new TempAppData();
        appData.AddPaddleModels();
        // The text spans about x 200..520 and y 128..158; its centre is near (360, 143).
        var frame = TempAppData.RenderLine("Open the north gate", 200, 150);

        var probe = OcrEngineFactory.Create(selection, OcrDeviceKind.Cpu, OnnxSessionBuilder.CreateDefault(), Logger.None);
        await using var engine = probe.Engine;
        Assert.Equal(engineName, engine?.Name);
        // The region spans x 100 to 600 and y 80 to 200, and contains the whole rendered line.
        var result = await engine!.RecognizeAsync(frame, 100, 80, 500, 120, new OcrOptions(), CancellationToken.None);

        var line = Assert.Single(result.Lines);
        Assert.Equal("Open the north gate", line.Text);
        Assert.InRange(360, line.X, line.Right);
        Assert.InRange(143, line.Y, line.Bottom);
        // Box coordinates are relative to the frame, not the region, and must stay inside the
        // region's bounds.
        Assert.True(line.X >= 100 && line.Right <= 600 && line.Y >= 80 && line.Bottom <= 200, $"{line} leaves the region");
    }

    [Theory]
    [InlineData("paddle", OcrDeviceKind.Cpu, false, null, "PP-OCRv5 models not found in {0}")]
    [InlineData("Windows", OcrDeviceKind.Cpu, true, null, "Windows OCR requires Windows.")]
    // ONNX Runtime's DirectML build is not here, so a GPU request loads PP-OCR on the CPU instead.
    [InlineData("paddle", OcrDeviceKind.Gpu, true, "PP-OCRv5", "PP-OCRv5 (Cpu) · GPU unavailable, CPU fallback active")]
    [InlineData("paddle", OcrDeviceKind.Gpu, false, null, "; CPU fallback failed: PP-OCRv5 models not found in {0}")]
    public async Task Create_names_the_engine_it_could_load_or_why_none(
        string selection, OcrDeviceKind device, bool models, string? engineName, string detail)
    {
        using var appData = new TempAppData();
        if (models)
            appData.AddPaddleModels();

        var probe = OcrEngineFactory.Create(selection, device, OnnxSessionBuilder.CreateDefault(device), Logger.None);
        await using var engine = probe.Engine;

        Assert.Equal(engineName, engine?.Name);
        // Details end with the expected text, with the model folder filled in where "{0}" appears.
        Assert.EndsWith(string.Format(detail, AppPaths.PaddleModelsDir), probe.Detail);
        // Whatever engine loads runs on the CPU here, and no engine at all also counts as CPU.
        Assert.Equal(OcrDeviceKind.Cpu, engine?.Device ?? OcrDeviceKind.Cpu);
    }
}
