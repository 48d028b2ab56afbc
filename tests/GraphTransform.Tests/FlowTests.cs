/*
 * Draws tissue together with a second sector and checks single pixels. FlowScan sets up the tissue
 * and flow sectors, passes an arbitration table built by Arbitration, and initialises the
 * transform. Draw uploads both frames with grey and all-red colour tables and calls either the
 * mixed or the colour-only transform. The expected pixels cover blending by the arbitration rate,
 * smoothing of tissue before arbitration, which byte of a flow word each colour mode draws, flow
 * samples of opposite sign, and blending of a PPI sector over tissue.
 */
using System;
using System.Linq;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Utilities;
using Alsaren.GraphTransform;
using Alsaren.ProcessUnits.DisplayLib;

/// <summary>
/// Tissue: 64 beams of 128 samples over 1.0 rad. Flow: 16 beams of 32 samples over 0.4 rad,
/// 0.03 to 0.12 m deep, so (100, 74) lies inside the flow sector and (100, 10), (100, 140) and
/// (130, 120) lie in tissue only.
/// </summary>
public class FlowTests
{
    /// <summary>
    /// Every flow index maps to Red, so a drawn pixel other than Red and 0 carries tissue.
    /// </summary>
    private const uint Red = 0xFF0000;

    private static VGraphTransform FlowScan(FImModesEnum mode, NativeArray arbitration, ImagePP imagePP = null)
    {
        var transform = Scan.Screen(mode, imagePP);
        Scan.Sector(transform, "Tissue", 64, 128, 128, 1.0);
        Scan.Sector(transform, "Flow", 16, 32, 64, 0.4, 0.03, 0.12);
        // Only the table's address goes in. Each caller declares the table's using before the
        // transform's, so the table is disposed after the transform.
        Assert.True(transform.SetParameter(RecordParams.CFMArbitrationTable, "Flow", arbitration.Start));
        Assert.True(transform.Initialize());
        return transform;
    }

    /// <summary>Every flow value is flow class 0; the tissue rate out of 64 depends on the tissue byte.</summary>
    private static NativeArray Arbitration(Func<int, int> tissueRate)
    {
        // Two blocks of 65536 bytes. The first stays zero, and in the second only offset 65536 +
        // (tissue << 8) is written for each tissue byte; tissue 200, for example, writes offset
        // 116736.
        var table = new byte[2 * 65536];
        for (int tissue = 0; tissue < 256; tissue++)
        {
            table[65536 + (tissue << 8)] = (byte)tissueRate(tissue);
        }
        return Scan.Native(table);
    }

    private static uint[] Draw(VGraphTransform transform, byte[] tissue, ushort[] flow, bool colorOnly = false)
    {
        using var grey = Scan.Grey();
        // 65536 entries cover every 16-bit flow value, each mapped to Red.
        using var red = Scan.Table(65536, _ => Red);
        using var tissueStream = Scan.Native(tissue);
        using var flowStream = Scan.Native(flow);
        // 4 bytes per pixel, matching the Width * 4 stride passed to the transform.
        using var screen = new NativeArray(Scan.Width * Scan.Height * 4);
        var first = new TransformParam("Tissue", tissueStream.Start, grey);
        var second = new TransformParam("Flow", flowStream.Start, red);
        if (colorOnly)
            transform.TransformColorFrameOnly(first, second, Scan.Width * 4, screen, Scan.Whole);
        else
            transform.TransformBFrameMix(first, second, Scan.Width * 4, screen, Scan.Whole);
        return Scan.Pixels(screen);
    }

    [Fact]
    public void MixBlendsTissueAndFlowByTheArbitrationRate()
    {
        using var arbitration = Arbitration(_ => 16);
        using var transform = FlowScan(FImModesEnum.ColorVelocity, arbitration);

        // 64 * 128 is beams times samples for tissue and 16 * 32 for flow, both filled with a
        // single value.
        var pixels = Draw(transform, Scan.Filled(64 * 128, (byte)200), Scan.Filled(16 * 32, (ushort)0x4000));

        // Red (200 * 16 + 255 * 48 + 32) >> 6 = 241; green and blue (200 * 16 + 32) >> 6 = 50.
        Assert.Equal(0xF13232u, Scan.At(pixels, 100, 74));
        // 0xC8 is 200: outside the flow sector the tissue grey shows unchanged.
        Assert.Equal(0xC8C8C8u, Scan.At(pixels, 100, 10));
        Assert.Equal(0xC8C8C8u, Scan.At(pixels, 100, 140));
        Assert.Equal(0xC8C8C8u, Scan.At(pixels, 130, 120));
    }

    [Fact]
    public void SmoothedTissueDecidesTheArbitration()
    {
        var smoothing = new ImagePP();
        // This ImagePP value is the only difference between the raw and smoothed transforms below.
        smoothing.SetValue("Flow_Spatial_Smoothing", "ArbSmoothCenterWeight", 4);
        var flow = Scan.Filled(16 * 32, (ushort)0x4000);
        // One bright sample in the middle of the flow sector: tissue wins from 128 up.
        var tissue = new byte[64 * 128];
        // Beam 32, sample 64 of the 64 x 128 tissue frame: the middle.
        tissue[32 * 128 + 64] = 255;
        // Tissue rate 64 shows tissue fully where the tissue byte is 128 or more, and rate 0 shows
        // flow fully elsewhere.
        using var arbitration = Arbitration(t => t >= 128 ? 64 : 0);
        Func<uint[], int> tissueWins = pixels => pixels.Count(p => p != Red && p != 0);

        using (var raw = FlowScan(FImModesEnum.ColorVelocity, arbitration))
            Assert.True(tissueWins(Draw(raw, tissue, flow)) > 0);
        using (var smoothed = FlowScan(FImModesEnum.ColorVelocity, arbitration, smoothing))
            Assert.Equal(0, tissueWins(Draw(smoothed, tissue, flow)));

        // A flat field keeps its value through the kernel: 100 still wins a threshold of 100.
        using var flatArbitration = Arbitration(t => t >= 100 ? 64 : 0);
        using var flat = FlowScan(FImModesEnum.ColorVelocity, flatArbitration, smoothing);
        // 0x64 is 100: tissue of 100 meets the threshold and, at rate 64, shows as pure grey.
        Assert.Equal(0x646464u, Scan.At(Draw(flat, Scan.Filled(64 * 128, (byte)100), flow), 100, 74));
    }

    /// <summary>
    /// The same flow word 0x3A05 is expected to draw as 0x05 under ColorPowerVelocity and as 0x3A
    /// under ColorVelocity: a different byte of the word in each mode.
    /// </summary>
    [Theory]
    [InlineData(FImModesEnum.ColorPowerVelocity, 0x05u)]
    [InlineData(FImModesEnum.ColorVelocity, 0x3Au)]
    public void ColorOnlyDrawsTheFlowValue(FImModesEnum mode, uint drawn)
    {
        using var arbitration = Arbitration(_ => 16);
        using var transform = FlowScan(mode, arbitration);

        var pixels = Draw(transform, Scan.Filled(64 * 128, (byte)128), Scan.Filled(16 * 32, (ushort)0x3A05), true);

        Assert.Equal(drawn, Scan.At(pixels, 100, 74));
        // Outside the flow sector the tissue grey 128 shows as 0x808080.
        Assert.Equal(0x808080u, Scan.At(pixels, 100, 140));
    }

    [Fact]
    public void SignedFlowAcrossZeroStaysNearZero()
    {
        using var arbitration = Arbitration(_ => 16);
        using var transform = FlowScan(FImModesEnum.ColorPowerVelocity, arbitration);
        // Alternate beams hold +2 and -2 as signed low bytes.
        var flow = Enumerable.Range(0, 16 * 32).Select(i => (ushort)(i / 32 % 2 == 0 ? 0x02 : 0xFE)).ToArray();

        var pixels = Draw(transform, Scan.Filled(64 * 128, (byte)128), flow, true);

        // Pixels below 256 carry only a low byte, while tissue grey 128 is 0x808080. That selects
        // the flow pixels.
        var flowPixels = pixels.Where(p => p < 256).ToArray();
        Assert.True(flowPixels.Length > 500);
        // Blending +2 and -2 as signed bytes stays within 0..2 or 254..255 (−2..0). Blending them
        // as unsigned 2 and 254 would give values near 128, which fails here.
        Assert.All(flowPixels, p => Assert.True(p >= 254 || p <= 2, $"low byte {p}"));
    }

    [Fact]
    public void PpiBlendsBothViewsWhereTheyOverlap()
    {
        using var transform = Scan.Screen(FImModesEnum.ColorDirPower);
        Scan.Sector(transform, "Tissue", 64, 128, 128, 1.0);
        // PPI sector: 16 beams of 32 samples, increment 32, 0.4 rad wide, 0.03 to 0.12 m deep.
        Scan.Sector(transform, "PPI", 16, 32, 32, 0.4, 0.03, 0.12);
        Assert.True(transform.Initialize());
        using var grey = Scan.Grey();
        using var tissue = Scan.Native(Scan.Filled(64 * 128, (byte)200));
        // The PPI frame is grey 100, drawn through the same grey table as tissue.
        using var ppi = Scan.Native(Scan.Filled(16 * 32, (byte)100));
        using var screen = new NativeArray(Scan.Width * Scan.Height * 4);

        transform.TransformBPPIFrame(new TransformParam("Tissue", tissue.Start, grey), new TransformParam("PPI", ppi.Start, grey),
            Scan.Width * 4, screen, Scan.Whole);

        var pixels = Scan.Pixels(screen);
        // (200 * 21 + 100 * 43 + 32) >> 6 = 133.
        Assert.Equal(0x858585u, Scan.At(pixels, 100, 74));
        // Outside the PPI sector only tissue 200 shows.
        Assert.Equal(0xC8C8C8u, Scan.At(pixels, 130, 120));
    }
}
