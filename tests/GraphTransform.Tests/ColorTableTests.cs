/*
 * Checks ColorTable as a byte block with typed views. Covered are copies between byte arrays and
 * tables, uint and ushort accessors over the same bytes that keep their values through Resize,
 * range and null checks on copy lengths, and a second Dispose on a table and a transform.
 */
using System;
using Alsaren.DataManager.Infrastructure;
using Alsaren.ProcessUnits.DisplayLib;

public class ColorTableTests
{
    [Fact]
    public void CopiesBetweenArraysAndTables()
    {
        using var table = new ColorTable(8);
        using var copy = new ColorTable(8);
        table.CopyFrom(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 8);
        // Only the first 6 bytes are copied, so the test expects the last two bytes of the fresh
        // table to read 0.
        copy.CopyFrom(table, 6);
        var read = new byte[8];
        copy.CopyTo(read, 8);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 0, 0 }, read);
    }

    [Fact]
    public void TypedViewsShareOneBlockAndSurviveResize()
    {
        using var table = new ColorTable(8);
        IValueAccessor<uint> words = table;
        IValueAccessor<ushort> halves = table;
        words[1] = 0x11223344;
        // words[1] covers bytes 4–7; the expected 0x44 at byte 4 assumes little-endian layout.
        Assert.Equal(0x44, table[4]);
        // halves[3] is bytes 6–7, the high half 0x1122 of the word.
        Assert.Equal(0x1122, halves[3]);

        table.Resize(1024);
        // 1024 bytes hold 256 uints. words[255] is bytes 1020–1023, and its low half is
        // halves[510].
        words[255] = 0xABCD;
        Assert.Equal(1024, table.Length);
        Assert.Equal(0x11223344u, words[1]);
        Assert.Equal(0xABCD, halves[510]);
    }

    [Fact]
    public void LengthsOutsideEitherTableThrow()
    {
        using var table = new ColorTable(8);
        using var small = new ColorTable(4);
        // 9 bytes exceed the 8-byte table; next, 5 exceeds the 4-byte array; then 5 exceeds the
        // 4-byte source table.
        Assert.Throws<ArgumentOutOfRangeException>(() => table.CopyFrom(new byte[16], 9));
        Assert.Throws<ArgumentOutOfRangeException>(() => table.CopyFrom(new byte[4], 5));
        Assert.Throws<ArgumentOutOfRangeException>(() => table.CopyFrom(small, 5));
        Assert.Throws<ArgumentOutOfRangeException>(() => table.CopyTo(new byte[8], -1));
        Assert.Throws<ArgumentNullException>(() => table.CopyFrom((ColorTable)null, 1));
        using var empty = new ColorTable(0);
        // The test expects reading Address of a zero-length table to throw.
        Assert.Throws<InvalidOperationException>(() => empty.Address);
    }

    [Fact]
    public void SecondDisposeDoesNothing()
    {
        var table = new ColorTable(8);
        table.Dispose();
        table.Dispose();
        var transform = Scan.Screen(FImModesEnum.Tissue);
        transform.Dispose();
        transform.Dispose();
    }
}
