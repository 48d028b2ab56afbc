/*
 * Builds the fixtures the test classes share. Screen makes a transform with the screen geometry in
 * the Tissue section. Sector adds a named section's beams, depth range and pixel edges. Native,
 * Filled, Table and Grey build input buffers and colour tables; Pixels, At and Draw2D read the
 * drawn screen back as packed colours. Callers run Screen, then Sector per section, then
 * Initialize, then draw.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Utilities;
using Alsaren.GraphTransform;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.ProcessUnits.DisplayLib;

/// <summary>
/// Sets up a VGraphTransform as a caller does: a 200x150 pixel screen over 0.2 x 0.15 m, the
/// probe face at the top centre, and sectors described by their beams, width and depth range.
/// </summary>
internal static class Scan
{
    public const int Width = 200, Height = 150;
    public const double ScreenWidth = 0.2, Depth = 0.15;
    /// <summary>
    /// Right and Bottom are exclusive, so this rectangle covers the whole 200 x 150 screen.
    /// </summary>
    public static readonly IntRect Whole = new IntRect { Right = Width, Bottom = Height };

    public static VGraphTransform Screen(FImModesEnum displayMode, ImagePP imagePP = null)
    {
        // A null imagePP gets a fresh, empty ImagePP.
        var transform = new VGraphTransform(imagePP ?? new ImagePP());
        // Only the DisplayMode result is asserted; the geometry setters' results are ignored.
        Assert.True(transform.SetParameter(RecordParams.DisplayMode, "Tissue", displayMode));
        transform.SetParameter(RecordParams.TSGridSize, "Tissue", new IVector3D(Width, Height));
        // An origin at -0.1 m puts x = 0 under the centre column, and TSPhyMaxValues spans 0.2 x
        // 0.15 m.
        transform.SetParameter(RecordParams.TSOrigin, "Tissue", new DVector3D(-ScreenWidth / 2, 0));
        transform.SetParameter(RecordParams.TSXDir, "Tissue", new DVector3D(1, 0));
        transform.SetParameter(RecordParams.TSYDir, "Tissue", new DVector3D(0, 1));
        transform.SetParameter(RecordParams.TSPhyMaxValues, "Tissue", new DVector3D(ScreenWidth, Depth));
        return transform;
    }

    /// <summary>Beams evenly spread over width radians; the pixel points are the edges.</summary>
    public static void Sector(VGraphTransform transform, string mode, int beams, int samples, int increment,
        double width, double depthStart = 0, double depthEnd = Depth)
    {
        var angles = new double[beams];
        for (int b = 0; b < beams; b++)
        {
            // With 64 beams over 1.0 rad, beam 0 is at -0.5 and beam 63 at +0.5.
            angles[b] = -width / 2 + width * b / (beams - 1);
        }
        // perUnit = 199 / 0.2 = 995 pixels per metre, so apex = 0.1 * 995 = 99.5.
        double perUnit = (Width - 1) / ScreenWidth, apex = ScreenWidth / 2 * perUnit;
        // Edges use the full Depth, not depthEnd, so they reach the bottom row even for a
        // 0.03–0.12 m sector. Capping the half-width at 1.5 rad keeps tan finite. For width 1.0:
        // 0.15 * tan(0.5) * 995 ≈ 81.5, placing the corners near x = 18.0 and 181.0.
        double edge = Depth * Math.Tan(Math.Min(width / 2, 1.5)) * perUnit;
        // Only the grid setter is asserted; it takes (samples, beams) in that order.
        Assert.True(transform.SetParameter(RecordParams.BeamGridSize, mode, new IVector3D(samples, beams)));
        transform.SetParameter(RecordParams.VectorIncrement, mode, increment);
        transform.SetParameter(RecordParams.VectorWfTilt, mode, 0.0);
        transform.SetParameter(RecordParams.VectorWfWidth, mode, width);
        transform.SetParameter(RecordParams.VectorWfAngles, mode, angles);
        transform.SetParameter(RecordParams.VectorWfDepthStart, mode, depthStart);
        transform.SetParameter(RecordParams.VectorWfDepthEnd, mode, depthEnd);
        transform.SetParameter(RecordParams.PixelPoints, mode,
            new[] { apex, 0, apex - edge, Height - 1, apex, 0, apex + edge, Height - 1 });
    }

    public static NativeArray Native<T>(T[] data) where T : struct
    {
        // Buffer.ByteLength and BlockCopy take only arrays of primitive types and give sizes in
        // bytes: a ushort[512] becomes 1024 bytes.
        var bytes = new byte[Buffer.ByteLength(data)];
        Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
        // The caller owns the returned block and must dispose it.
        var native = new NativeArray(bytes.Length);
        Marshal.Copy(bytes, 0, native.Start, bytes.Length);
        return native;
    }

    public static T[] Filled<T>(int length, T value)
    {
        var data = new T[length];
        Array.Fill(data, value);
        return data;
    }

    public static ColorTable Table(int entries, Func<int, uint> color)
    {
        // 4 bytes per entry, one uint colour each.
        var table = new ColorTable(entries * 4);
        IValueAccessor<uint> values = table;
        for (int i = 0; i < entries; i++)
        {
            values[i] = color(i);
        }
        return table;
    }

    /// <summary>
    /// g * 0x010101 puts g in all three colour bytes: 200 gives 0xC8C8C8.
    /// </summary>
    public static ColorTable Grey() => Table(256, g => (uint)(g * 0x010101));

    public static uint[] Pixels(NativeArray screen, int count = Width * Height)
    {
        var pixels = new int[count];
        // count defaults to the whole screen; the strip tests pass their smaller size.
        Marshal.Copy(screen.Start, pixels, 0, count);
        // The int bits carry over unchanged, so a pixel with the top bit set becomes a large uint.
        return Array.ConvertAll(pixels, p => (uint)p);
    }

    /// <summary>
    /// Row-major with stride Width, so it fits only full-screen pixel arrays.
    /// </summary>
    public static uint At(uint[] pixels, int x, int y) => pixels[y * Width + x];

    /// <summary>Draws a tissue frame of byte samples through Transform2DFrameOnly.</summary>
    public static uint[] Draw2D(VGraphTransform transform, byte[] frame, ColorTable table)
    {
        using var stream = Native(frame);
        using var screen = new NativeArray(Width * Height * 4);
        transform.Transform2DFrameOnly(new TransformParam("Tissue", stream.Start, table), Width * 4, screen, Whole, IntPtr.Zero);
        return Pixels(screen);
    }
}
