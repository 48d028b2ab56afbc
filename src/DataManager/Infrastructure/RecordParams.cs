/*
 * Names the settings that SetParameter and GetParameter pair with a section such as "Tissue",
 * "Flow" or "PPI". These cover screen geometry, beam geometry, lookup tables and display choices.
 * Members take implicit enum ordinals, so inserting or reordering one renumbers those after it.
 */
namespace Alsaren.DataManager.Infrastructure {
    /// <summary>
    /// Ids of the settings a scan converter takes and gives back.
    /// </summary>
    public enum RecordParams {
        TSOrigin,
        TSXDir,
        TSYDir,
        TSPhyMaxValues,
        TSGridSize,
        AMMTSGridSize,
        GridType,
        VectorIncrement,
        Record,
        CFMArbitrationTable,
        BaseLineShift,
        VectorWfOrigin,
        VectorWfOriginX,
        VectorWfOriginZ,
        VectorWfRocX,
        VectorWfTilt,
        VectorWfWidth,
        VectorWfDepthStart,
        VectorWfDepthEnd,
        VectorWfAngles,
        BeamGridSize,
        TransformOnGPU,
        VectorWfVirtualOrigin,
        DisplayMode,
        DisplayTypePrimary,
        MonoAntiFilterLevel,
        PixelPoints
    }
}
