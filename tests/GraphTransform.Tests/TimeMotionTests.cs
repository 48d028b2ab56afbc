/*
 * Checks time-motion drawing, where each strip column takes a stored vector and each row a depth.
 * Strip sets a 4 x 64 tissue screen, and Vectors builds native sample vectors. The tests expect
 * three behaviours: columns blend neighbouring vectors as the index and offset tables direct, the
 * final true flag flips rows upside down, and TransformTimeMotionLinesMix draws flow only on rows
 * inside the flow depth range.
 */
using System;
using System.Linq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Utilities;
using Alsaren.GraphTransform;

/// <summary>
/// A strip of 4 columns by 64 rows showing depth 0 to 0.063 m of 64-sample tissue vectors, so
/// row j shows sample j.
/// </summary>
public class TimeMotionTests
{
    private const int Columns = 4, Rows = 64;
    /// <summary>
    /// Columns 0–3 take vectors 0, 0, 1 and 2.
    /// </summary>
    private static readonly int[] IndexTable = { 0, 0, 1, 2 };
    /// <summary>
    /// Column 1's offset 128 blends vectors 0 and 1 halfway, as the expected row + 30 shows.
    /// </summary>
    private static readonly byte[] OffsetTable = { 0, 128, 0, 0 };

    private static VGraphTransform Strip()
    {
        var transform = new VGraphTransform(new ImagePP());
        transform.SetParameter(RecordParams.TSGridSize, "Tissue", new IVector3D(Columns, Rows));
        transform.SetParameter(RecordParams.TSOrigin, "Tissue", new DVector3D(0, 0));
        // 0.063 m over 64 rows and 64 samples over 0.063 m both step 0.001 m, so row j lines up
        // with sample j.
        transform.SetParameter(RecordParams.TSPhyMaxValues, "Tissue", new DVector3D(0.063, 0));
        // One beam of 64 samples.
        transform.SetParameter(RecordParams.BeamGridSize, "Tissue", new IVector3D(64, 1));
        transform.SetParameter(RecordParams.VectorWfDepthStart, "Tissue", 0.0);
        transform.SetParameter(RecordParams.VectorWfDepthEnd, "Tissue", 0.063);
        return transform;
    }

    private static NativeArray[] Vectors<T>(int count, Func<int, int, T> sample) where T : struct
    {
        // Each vector holds 64 samples of type T (byte for tissue, ushort for flow); the caller
        // disposes each NativeArray.
        return Enumerable.Range(0, count)
            .Select(v => Scan.Native(Enumerable.Range(0, 64).Select(s => sample(v, s)).ToArray())).ToArray();
    }


    [Fact]
    public void StripInterpolatesVectorsAndWalksDepth()
    {
        using var transform = Strip();
        // Vector v holds sample + 60 * v.
        var vectors = Vectors(3, (v, s) => (byte)(s + 60 * v));
        using var grey = Scan.Grey();
        // Vector v, sample s holds s + 60v: vector 2, sample 10 is 130.
        var stream = new TransformParamTM("Tissue", vectors.Select(v => v.Start).ToArray(), 64, IndexTable, OffsetTable, grey);
        using var strip = new NativeArray(Columns * Rows * 4);

        transform.TransformTimeMotionLines(stream, Columns * 4, strip.Start, Columns, IntPtr.Zero);
        var down = Scan.Pixels(strip, Columns * Rows);
        // The same call with true is expected to write row r at row 63 − r.
        transform.TransformTimeMotionLines(stream, Columns * 4, strip.Start, Columns, IntPtr.Zero, true);
        var up = Scan.Pixels(strip, Columns * Rows);

        foreach (int row in new[] { 0, 10, 63 })
        {
            // Column 1: (row + row + 60) / 2 = row + 30. Column 2 is vector 1, row + 60; column 3
            // is vector 2, row + 120.
            uint[] expected = { (uint)row, (uint)row + 30, (uint)row + 60, (uint)row + 120 };
            for (int column = 0; column < Columns; column++)
            {
                Assert.Equal(expected[column] * 0x010101, down[row * Columns + column]);
                Assert.Equal(expected[column] * 0x010101, up[(Rows - 1 - row) * Columns + column]);
            }
        }
        // Stride 0 and then a null strip address are each expected to throw.
        Assert.Throws<InvalidOperationException>(() => transform.TransformTimeMotionLines(stream, 0, strip.Start, Columns, IntPtr.Zero));
        Assert.Throws<InvalidOperationException>(() => transform.TransformTimeMotionLines(stream, Columns * 4, IntPtr.Zero, Columns, IntPtr.Zero));
        // The vectors are not in usings, so they are freed by hand here.
        foreach (var vector in vectors) vector.Dispose();
    }

    [Fact]
    public void MixDrawsFlowOnlyInsideTheFlowDepthRange()
    {
        using var transform = Strip();
        Assert.True(transform.SetParameter(RecordParams.DisplayMode, "Tissue", FImModesEnum.BTM2DTissue));
        // Flow: 16 samples from 0.02 to 0.035 m, which rows 20 to 34 show.
        transform.SetParameter(RecordParams.BeamGridSize, "Flow", new IVector3D(16, 1));
        transform.SetParameter(RecordParams.VectorWfDepthStart, "Flow", 0.02);
        transform.SetParameter(RecordParams.VectorWfDepthEnd, "Flow", 0.035);
        // Every flow value is class 0, and the tissue rate is 0: flow wins wherever it is drawn.
        using var arbitration = new NativeArray(2 * 65536);
        // NativeArray zero-fills new blocks, which is what makes every entry 0 here.
        transform.SetParameter(RecordParams.CFMArbitrationTable, "Flow", arbitration.Start);
        var tissueVectors = Vectors(3, (v, s) => (byte)100);
        // Flow vectors are 64 ushorts (128 bytes) and tissue vectors 64 bytes; the streams below
        // are built with 128 and 64.
        var flowVectors = Vectors(3, (v, s) => (ushort)0x0101);
        using var grey = Scan.Grey();
        using var red = Scan.Table(65536, _ => 0xFF0000);
        var tissue = new TransformParamTM("Tissue", tissueVectors.Select(v => v.Start).ToArray(), 64, IndexTable, OffsetTable, grey);
        var flow = new TransformParamTM("Flow", flowVectors.Select(v => v.Start).ToArray(), 128, IndexTable, OffsetTable, red);
        using var strip = new NativeArray(Columns * Rows * 4);

        transform.TransformTimeMotionLinesMix(tissue, flow, Columns * 4, strip.Start, Columns);

        var pixels = Scan.Pixels(strip, Columns * Rows);
        for (int column = 0; column < Columns; column++)
        {
            // Row 10 (0.01 m) lies above the flow range and row 36 below it, both grey 100. Rows
            // 20 and 34 show Red.
            Assert.Equal(0x646464u, pixels[10 * Columns + column]);
            Assert.Equal(0xFF0000u, pixels[20 * Columns + column]);
            Assert.Equal(0xFF0000u, pixels[34 * Columns + column]);
            Assert.Equal(0x646464u, pixels[36 * Columns + column]);
        }
        // Passing flow as the first stream throws, and the exact message is asserted, so changing
        // its text breaks this test.
        var error = Assert.Throws<InvalidOperationException>(() => transform.TransformTimeMotionLinesMix(flow, tissue, Columns * 4, strip.Start, Columns));
        Assert.Equal("GraphTransform 6.2", error.Message);

        // A strip one row high shows depth 0 only, which lies above the flow range.
        transform.SetParameter(RecordParams.TSGridSize, "Tissue", new IVector3D(Columns, 1));
        transform.TransformTimeMotionLinesMix(tissue, flow, Columns * 4, strip.Start, Columns);
        // Only the first Columns pixels are read, the one row drawn.
        Assert.All(Scan.Pixels(strip, Columns), p => Assert.Equal(0x646464u, p));
        foreach (var vector in tissueVectors.Concat(flowVectors)) vector.Dispose();
    }
}
