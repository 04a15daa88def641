using PelreNix.OCR;

namespace PelreNix.Tests.OCR;

public class OcrPostProcessorTests
{
    [Fact]
    public void Process_merges_rows_then_filters_dedups_and_sorts()
    {
        OcrLine[] raw =
        [
            new("open the gate", 1f, 10, 300, 170, 20),
            new("Map", 1f, 300, 100, 50, 20),
            // Ten pixels after "Open" on the same row: one line, joined in X order. Its weak
            // fragment survives because the filter tests the merged row's mean.
            new("the gate", 0.25f, 80, 102, 100, 20),
            new("Open", 1f, 10, 100, 60, 20),
            // A ghost of the merged row, another case and overlapping its slot: dropped.
            new("OPEN THE GATE", 1f, 10, 110, 170, 40),
            new("Faint", 0.25f, 10, 200, 50, 20),
            new("  \t ", 1f, 400, 400, 10, 10),
        ];

        var lines = OcrPostProcessor.Process(raw, minConfidence: 0.5f);

        Assert.Equal(
            [
                new OcrLine("Open the gate", 0.625f, 10, 100, 170, 22),
                new OcrLine("Map", 1f, 300, 100, 50, 20),
                new OcrLine("open the gate", 1f, 10, 300, 170, 20),
            ],
            lines);
    }
}
