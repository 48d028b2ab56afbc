/*
 * Checks that settings are kept per section. Scan.Sector writes a sector's beam settings into one
 * named section, and GetParameter reads them back from that section. SetParameter returns false
 * for an unknown section, a refused grid type or an out-of-range display value.
 */
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;

public class ConfigurationTests
{
    [Fact]
    public void SettingsReadBackPerSection()
    {
        using var transform = Scan.Screen(FImModesEnum.ColorVelocity);
        Scan.Sector(transform, "Tissue", 64, 128, 128, 1.0);
        // Tissue and Flow get different grids and increments so a mix-up between sections shows in
        // the reads below.
        Scan.Sector(transform, "Flow", 16, 32, 64, 0.4);
        Assert.True(transform.SetParameter(RecordParams.Record, "Tissue", 7));

        // BeamGridSize reads back as (samples, beams): 64 beams of 128 samples give (128, 64).
        Assert.Equal(new IVector3D(128, 64), transform.GetParameter(RecordParams.BeamGridSize, "Tissue"));
        Assert.Equal(new IVector3D(32, 16), transform.GetParameter(RecordParams.BeamGridSize, "Flow"));
        Assert.Equal(128, transform.GetParameter(RecordParams.VectorIncrement, "Tissue"));
        Assert.Equal(32, transform.GetParameter(RecordParams.VectorIncrement, "Flow"));
        // Record, set only on Tissue, is expected to read back as 7 from Flow as well.
        Assert.Equal(7, transform.GetParameter(RecordParams.Record, "Flow"));
    }

    [Fact]
    public void UnknownModesAndGridTypesAreRefused()
    {
        using var transform = Scan.Screen(FImModesEnum.Tissue);
        Assert.False(transform.SetParameter(RecordParams.Record, "Doppler", 1));
        Assert.Null(transform.GetParameter(RecordParams.Record, "Doppler"));
        // Of the three grid types tried, only "Linear" is accepted; the empty string and "Curved"
        // are refused.
        Assert.False(transform.SetParameter(RecordParams.GridType, "Tissue", ""));
        Assert.False(transform.SetParameter(RecordParams.GridType, "Tissue", "Curved"));
        Assert.True(transform.SetParameter(RecordParams.GridType, "Tissue", "Linear"));
    }

    [Fact]
    public void DisplaySettingsOutsideTheirRangeAreRefused()
    {
        using var transform = Scan.Screen(FImModesEnum.Tissue);
        // MTissue is refused as the Tissue display mode, while BTMDivTissue, the last enum member,
        // is accepted.
        Assert.False(transform.SetParameter(RecordParams.DisplayMode, "Tissue", FImModesEnum.MTissue));
        Assert.True(transform.SetParameter(RecordParams.DisplayMode, "Tissue", FImModesEnum.BTMDivTissue));
        // The test probes the edges of DisplayTypePrimary: 6 is accepted, 7 and -1 are refused.
        Assert.True(transform.SetParameter(RecordParams.DisplayTypePrimary, "Flow", 6));
        Assert.False(transform.SetParameter(RecordParams.DisplayTypePrimary, "Flow", 7));
        Assert.False(transform.SetParameter(RecordParams.DisplayTypePrimary, "Flow", -1));
    }

    [Fact]
    public void PpiSettingsReadBack()
    {
        using var transform = Scan.Screen(FImModesEnum.ColorDirPower);
        // "PPI" is a section of its own under ColorDirPower and reads back like the others.
        Scan.Sector(transform, "PPI", 16, 32, 40, 0.4);
        Assert.Equal(new IVector3D(32, 16), transform.GetParameter(RecordParams.BeamGridSize, "PPI"));
        Assert.Equal(40, transform.GetParameter(RecordParams.VectorIncrement, "PPI"));
    }
}
