/*
 * Picks and builds an OCR engine from a selection string, with each engine attempt reported as a
 * ProbeResult that carries either an engine or a failure detail instead of throwing. Create either
 * runs one named engine or walks the auto chain of Paddle, then Windows, then Tesseract, and when
 * all three fail it joins their detail strings into one message. A Paddle run on GPU that fails at
 * setup is retried once on CPU. A Paddle engine that does load on GPU is wrapped in
 * GpuRuntimeRecoveryEngine, which moves to a CPU engine the first time recognition throws.
 */
using Serilog;
using PelreNix.Common;
using PelreNix.OCR.Paddle;
using PelreNix.OCR.Tesseract;

namespace PelreNix.OCR;

/// <summary>
/// Constructs and initializes OCR engines for the configured engine mode.
/// </summary>
public static class OcrEngineFactory
{
    public const string EnginePaddle = "paddle";
    public const string EngineTesseract = "tesseract";
    public const string EngineWindows = "windows";
    public const string EngineAuto = "auto";

    /// <summary>
    /// Probes engine readiness (expensive: loads models).
    /// </summary>
    /// <param name="selection">
    /// Explicit engine id (<see cref="EnginePaddle"/>, <see cref="EngineTesseract"/>, or
    /// <see cref="EngineWindows"/>) or <see cref="EngineAuto"/> for the default
    /// PaddleOCR → Windows → Tesseract fallback chain.
    /// </param>
    /// <param name="device">Requested execution device (OnnxRuntime only).</param>
    /// <param name="sessionFactory">Session factory constructing <see cref="SessionOptions"/> per device and thread count.</param>
    public static ProbeResult Create(
        string selection,
        OcrDeviceKind device,
        OnnxSessionFactory sessionFactory,
        ILogger logger)
    {
        // Matching ignores case, so "Paddle" selects PaddleOCR; any string that is not an explicit
        // id, "auto" included, falls through to the fallback chain below.
        var normalized = selection.ToLowerInvariant();
        switch (normalized)
        {
            case EnginePaddle:
                return TryPaddleWithCpuFallback(device, sessionFactory, logger, required: true);
            case EngineTesseract:
                return TryTesseract(logger, required: true);
            case EngineWindows:
                // An explicit Windows request returns no engine and probes nothing else.
                return new ProbeResult(null, "Windows OCR requires Windows.");
        }

        // With required false the failure details stay short, because all three are joined into
        // the final message.
        var paddle = TryPaddleWithCpuFallback(device, sessionFactory, logger, required: false);
        if (paddle.Engine != null)
        {
            return paddle;
        }
        var paddleDetail = paddle.Detail;

        var win = TryWindows(logger);
        if (win.Engine != null)
        {
            return win;
        }
        var winDetail = win.Detail;

        var tess = TryTesseract(logger, required: false);
        if (tess.Engine != null)
        {
            return tess;
        }

        // With every engine failing this reads, for example, "No OCR engine available. models
        // missing; Windows OCR requires Windows; tesseract native not found."
        return new ProbeResult(null, $"No OCR engine available. {paddleDetail}; {winDetail}; {tess.Detail}.");
    }

    private static ProbeResult TryPaddleWithCpuFallback(
        OcrDeviceKind preferredDevice, OnnxSessionFactory sessionFactory, ILogger logger, bool required)
    {
        var first = TryPaddle(preferredDevice, sessionFactory, logger, required);
        if (first.Engine != null)
        {
            // Only a GPU engine that loaded is wrapped; a CPU engine is returned as is.
            return preferredDevice == OcrDeviceKind.Gpu
                ? first with
                {
                    // A model can fail after reading a frame, so runtime-GPU users
                    // need a recovery path independent of setup-time verification.
                    Engine = new GpuRuntimeRecoveryEngine(first.Engine, logger)
                }
                : first;
        }

        // A failed CPU request gets no second attempt.
        if (preferredDevice != OcrDeviceKind.Gpu)
        {
            return first;
        }

        logger.Warning("GPU OCR could not be initialized; retrying PP-OCRv5 on CPU: {Detail}", first.Detail);
        // Builds a CPU session factory here instead of reusing the caller's, which was made for
        // the preferred device.
        var cpu = TryPaddle(OcrDeviceKind.Cpu, OnnxSessionBuilder.CreateDefault(OcrDeviceKind.Cpu), logger, required);
        // On success the detail becomes, for example, "<name> (Cpu) · GPU unavailable, CPU
        // fallback active"; on failure both reasons are kept.
        return cpu.Engine == null
            ? new ProbeResult(null, first.Detail + "; CPU fallback failed: " + cpu.Detail)
            : cpu with { Detail = cpu.Detail + " · GPU unavailable, CPU fallback active" };
    }

    private static ProbeResult TryPaddle(
        OcrDeviceKind device, OnnxSessionFactory sessionFactory, ILogger logger, bool required)
    {
        try
        {
            // The detection, recognition and dictionary files must all exist, while a missing
            // angle classifier only passes null to Load.
            if (!File.Exists(AppPaths.PaddleDetModel) || !File.Exists(AppPaths.PaddleRecModel) ||
                !File.Exists(AppPaths.PaddleDictFile))
            {
                // The required flag changes only the wording of the message.
                return required
                    ? new ProbeResult(null, "PP-OCRv5 models not found in " + AppPaths.PaddleModelsDir)
                    : new ProbeResult(null, "models missing");
            }

            var engine = PaddleOnnxEngine.Load(
                AppPaths.PaddleDetModel,
                AppPaths.PaddleRecModel,
                File.Exists(AppPaths.PaddleClsModel) ? AppPaths.PaddleClsModel : null,
                AppPaths.PaddleDictFile,
                device,
                sessionFactory);
            logger.Information("OCR engine ready: {Engine} on {Device}", engine.Name, device);
            return new ProbeResult(engine, $"{engine.Name} ({device})");
        }
        catch (Exception ex)
        {
            // Every load exception becomes a detail string, so the fallback chain can go on to the
            // next engine.
            logger.Warning(ex, "PP-OCRv5 engine failed to load");
            return new ProbeResult(null, "PP-OCRv5 load failed: " + ex.Message);
        }
    }

    private static ProbeResult TryWindows(ILogger _)
    {
        return new ProbeResult(null, "Windows OCR requires Windows");
    }

    private static ProbeResult TryTesseract(ILogger logger, bool required)
    {
        try
        {
            if (!TesseractLocator.NativeAvailable())
            {
                return required
                    ? new ProbeResult(null, "Tesseract native library not found.")
                    : new ProbeResult(null, "tesseract native not found");
            }
            // The native library is checked first, and the constructor can still throw into the
            // catch below.
            var engine = new Tesseract.TesseractEngine(logger);
            return new ProbeResult(engine, "Tesseract (LSTM)");
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "Tesseract engine failed to load");
            return new ProbeResult(null, "Tesseract load failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Serializes recognition through a one-slot semaphore, which also guards swapping _inner from
    /// the GPU engine to a CPU engine.
    /// </summary>
    private sealed class GpuRuntimeRecoveryEngine : IOcrEngine
    {
        private readonly ILogger _logger;
        private readonly SemaphoreSlim _recognitionGate = new(1, 1);
        private IOcrEngine _inner;

        public GpuRuntimeRecoveryEngine(IOcrEngine gpu, ILogger logger)
        {
            _logger = logger;
            _inner = gpu;
        }

        public string Name => _inner.Name;
        public OcrDeviceKind Device => _inner.Device;

        public async Task<OcrRegionResult> RecognizeAsync(
            FrameBuffer frame, int x, int y, int w, int h, OcrOptions options, CancellationToken ct)
        {
            // Only one recognition, or the swap, can run at a time; waiting honours the caller's
            // token.
            await _recognitionGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                return await _inner.RecognizeAsync(frame, x, y, w, h, options, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // A cancellation raised by our own token is passed on untouched, so it never
                // starts a CPU rebuild.
                throw;
            }
            catch (Exception ex) when (_inner.Device == OcrDeviceKind.Gpu)
            {
                // Exceptions are caught only while the inner engine reports GPU; once it no longer
                // does, later failures reach the caller unchanged.
                ct.ThrowIfCancellationRequested();
                _logger.Warning(ex, "GPU OCR failed at runtime; switching to CPU");
                var cpu = TryPaddle(
                    OcrDeviceKind.Cpu,
                    OnnxSessionBuilder.CreateDefault(OcrDeviceKind.Cpu),
                    _logger,
                    required: true);
                if (cpu.Engine is null)
                {
                    ct.ThrowIfCancellationRequested();
                    // The GPU engine is kept in this case, and the original exception is the inner
                    // exception.
                    throw new InvalidOperationException(
                        "GPU OCR failed and CPU fallback could not be initialized: " + cpu.Detail,
                        ex);
                }

                var failedGpu = _inner;
                // The CPU engine is swapped in before the GPU engine is disposed, and the
                // semaphore held meanwhile keeps other calls from touching either one.
                _inner = cpu.Engine;
                await failedGpu.DisposeAsync().ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                _logger.Warning("Runtime OCR fallback active on CPU");
                // The same region is retried once on the new engine.
                return await _inner.RecognizeAsync(frame, x, y, w, h, options, ct).ConfigureAwait(false);
            }
            finally
            {
                _recognitionGate.Release();
            }
        }

        public async ValueTask DisposeAsync()
        {
            // No token is used here, so disposal waits for any recognition still running.
            await _recognitionGate.WaitAsync().ConfigureAwait(false);
            try
            {
                await _inner.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                _recognitionGate.Release();
                // Once disposed the semaphore cannot be waited on, so the wrapper cannot be used
                // afterwards.
                _recognitionGate.Dispose();
            }
        }
    }

    /// <summary>
    /// Engine is null exactly when the attempt failed, and Detail then says why.
    /// </summary>
    public sealed record ProbeResult(IOcrEngine? Engine, string Detail);
}
