using Microsoft.ML.OnnxRuntime;

namespace PelreNix.OCR;

/// <summary>
/// Constructs <see cref="SessionOptions"/> suitable for PP-OCRv5 ONNX models.
/// </summary>
public static class OnnxSessionBuilder
{
    public static OnnxSessionFactory CreateDefault(int maxThreads = 2)
        => CreateDefault(OcrDeviceKind.Cpu, maxThreads);

    public static OnnxSessionFactory CreateDefault(OcrDeviceKind device, int maxThreads = 2)
    {
        // Each call of the returned factory builds a new SessionOptions that the caller owns and
        // must dispose.
        return () =>
        {
            var options = new SessionOptions
            {
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL
            };

            if (device == OcrDeviceKind.Gpu)
            {
                // Keep the model on GPU, but use one strictly sequential planner
                // and avoid ORT memory-pattern caching for dynamic text crops;
                // graph optimization remains on.
                options.ExecutionMode = ExecutionMode.ORT_SEQUENTIAL;
                options.EnableMemoryPattern = false;
                // The GPU path ignores `maxThreads` and always uses one intra-op thread.
                options.IntraOpNumThreads = 1;
                try
                {
                    // Zero selects the default DirectX 12 adapter.
                    options.AppendExecutionProvider_DML(0);
                }
                catch
                {
                    // The options are disposed when the DirectML provider cannot be added, and the
                    // exception still propagates to the factory's caller.
                    options.Dispose();
                    throw;
                }
            }
            else
            {
                // Clamped to the range 1 to ProcessorCount. For example, a request of 16 on 8
                // logical processors gives 8, and 0 gives 1.
                options.IntraOpNumThreads = Math.Clamp(maxThreads, 1, Math.Max(1, Environment.ProcessorCount));
            }

            return options;
        };
    }
}
