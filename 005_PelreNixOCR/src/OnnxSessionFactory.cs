using Microsoft.ML.OnnxRuntime;

namespace PelreNix.OCR;

/// <summary>构建 ONNX SessionOptions。</summary>
public delegate SessionOptions OnnxSessionFactory();
