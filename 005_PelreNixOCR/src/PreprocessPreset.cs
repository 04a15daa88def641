namespace PelreNix.OCR;

/// <summary>预处理预设（图像增强）。</summary>
public enum PreprocessPreset
{
    /// <summary>自动（当前不额外处理）。</summary>
    Auto = 0,
    /// <summary>Otsu 二值化。</summary>
    Binary = 1,
    /// <summary>CLAHE 增强。</summary>
    Contrast = 2,
    /// <summary>USM 锐化。</summary>
    Sharpen = 3,
    /// <summary>不做处理。</summary>
    None = 4,
}
