/*
 * Tests that a tissue transform turns byte frames of beam samples into 32-bit pixels. Each test
 * sets up a sector or linear grid, calls Initialize, draws a frame and reads pixels at chosen
 * points. With the grey table, a sample value v shows up as v in each of the three low bytes, and
 * pixels outside the scan stay 0.
 */
using System;
using System.Linq;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Utilities;
using Alsaren.GraphTransform;

public class TissueFrameTests
{
    [Fact]
    public void SectorDrawsFrameValuesInsideAndBackgroundOutside()
    {
        using var transform = Scan.Screen(FImModesEnum.Tissue);
        // The frames below are 64 beams of 128 samples, stored beam after beam.
        Scan.Sector(transform, "Tissue", 64, 128, 128, 1.0);
        Assert.True(transform.Initialize());
        using var grey = Scan.Grey();
        // Two depth bands: the first 64 samples of each beam hold 90, the rest 180.
        var frame = Enumerable.Range(0, 64 * 128).Select(i => (byte)(i % 128 < 64 ? 90 : 180)).ToArray();

        var pixels = Scan.Draw2D(transform, frame, grey);

        // 90 is 0x5A and 180 is 0xB4. Row 20 lies in the near band of the sector and row 120 in
        // the far one.
        Assert.Equal(0x5A5A5Au, Scan.At(pixels, 100, 20));
        Assert.Equal(0xB4B4B4u, Scan.At(pixels, 100, 120));
        Assert.Equal(0xB4B4B4u, Scan.At(pixels, 130, 120));
        // The top corner and the lower sides fall outside the sector, so they keep the zero
        // background.
        Assert.Equal(0u, Scan.At(pixels, 0, 0));
        Assert.Equal(0u, Scan.At(pixels, 10, 140));
        Assert.Equal(0u, Scan.At(pixels, 190, 140));
    }

    [Fact]
    public void MoreSamplesThanRowsDrawsTheAntiAliasFilteredFrame()
    {
        using var transform = Scan.Screen(FImModesEnum.Tissue);
        // Here each beam holds 600 samples, which is more than the image has rows.
        Scan.Sector(transform, "Tissue", 32, 600, 600, 1.0);
        Assert.True(transform.Initialize());
        using var grey = Scan.Grey();
        // Samples alternate 0 and 240 along each beam: raw, the drawn values swing with the
        // interpolation phase; low-pass filtered they settle near the mean.
        var frame = Enumerable.Range(0, 32 * 600).Select(i => (byte)(i % 2 == 0 ? 0 : 240)).ToArray();

        var pixels = Scan.Draw2D(transform, frame, grey);

        for (int y = 10; y < 140; y++)
        {
            // Only the low byte is checked. The mean of 0 and 240 is 120, so 105 to 135 allows a
            // small ripple around it.
            Assert.InRange(Scan.At(pixels, 100, y) & 0xFF, 105u, 135u);
        }
    }

    [Fact]
    public void WideSectorDrawsItsWholeSpan()
    {
        using var transform = Scan.Screen(FImModesEnum.Tissue);
        // A span of 2.8 must still reach the points at x 50 and x 150 near the top.
        Scan.Sector(transform, "Tissue", 64, 128, 128, 2.8);
        Assert.True(transform.Initialize());
        using var grey = Scan.Grey();

        var pixels = Scan.Draw2D(transform, Scan.Filled(64 * 128, (byte)180), grey);

        Assert.Equal(0xB4B4B4u, Scan.At(pixels, 50, 40));
        Assert.Equal(0xB4B4B4u, Scan.At(pixels, 100, 100));
        Assert.Equal(0xB4B4B4u, Scan.At(pixels, 150, 40));
        // The top-right corner stays outside even this wide sector.
        Assert.Equal(0u, Scan.At(pixels, 199, 1));
    }

    [Fact]
    public void NullColorTableWritesRawValuesRowByRow()
    {
        using var transform = Scan.Screen(FImModesEnum.Tissue);
        Scan.Sector(transform, "Tissue", 64, 128, 128, 1.0);
        Assert.True(transform.Initialize());
        using var stream = Scan.Native(Scan.Filled(64 * 128, (byte)77));
        // Four frames of room: a frame drawn with the wrong row stride lands in the spare ones.
        using var screen = new NativeArray(Scan.Width * Scan.Height * 16);

        // The row stride is Width times 4 bytes, which matches 4-byte pixels.
        transform.Transform2DFrameOnly(new TransformParam("Tissue", stream.Start, null), Scan.Width * 4, screen, Scan.Whole, IntPtr.Zero);

        var pixels = Scan.Pixels(screen, Scan.Width * Scan.Height * 4);
        // Without a colour table, the raw 77 lands in the low byte and the upper bytes stay 0.
        Assert.Equal(77u, Scan.At(pixels, 100, 75));
        Assert.Equal(77u, Scan.At(pixels, 100, 140));
        Assert.All(pixels.Skip(Scan.Width * Scan.Height), p => Assert.Equal(0u, p));
    }

    [Fact]
    public void LinearDrawsBeamsBetweenTheScanWidthEdges()
    {
        using var transform = Scan.Screen(FImModesEnum.Tissue);
        Scan.Sector(transform, "Tissue", 64, 128, 128, 0.1);
        // The grid type is changed before Initialize, so the linear layout is what gets built.
        Assert.True(transform.SetParameter(RecordParams.GridType, "Tissue", "Linear"));
        Assert.True(transform.Initialize());
        using var grey = Scan.Grey();
        // Each beam holds its own index, so the drawn value tells which beam a pixel reads.
        var frame = Enumerable.Range(0, 64 * 128).Select(i => (byte)(i / 128 * 2)).ToArray();

        var pixels = Scan.Draw2D(transform, frame, grey);

        // 0.1 m of scan width is 99.5 pixels, from x = 50 to x = 149.
        Assert.Equal(0u, Scan.At(pixels, 45, 75));
        Assert.Equal(0u, Scan.At(pixels, 154, 75));
        for (int y = 5; y < 145; y += 20)
        {
            // Beam k holds 2k. The left edge reads about beams 0 to 3, the centre about beam 32
            // (64), and the right edge about beam 63 (126).
            Assert.InRange(Scan.At(pixels, 52, y) & 0xFF, 1u, 6u);
            Assert.InRange(Scan.At(pixels, 100, y) & 0xFF, 60u, 68u);
            Assert.InRange(Scan.At(pixels, 147, y) & 0xFF, 120u, 126u);
        }
    }
}
