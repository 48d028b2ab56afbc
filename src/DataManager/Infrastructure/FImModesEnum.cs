/*
 * Lists the display modes a transform can be set to. The tests select Tissue, ColorVelocity,
 * ColorPowerVelocity, ColorDirPower and BTM2DTissue. They expect MTissue to be refused as a Tissue
 * display mode while BTMDivTissue is accepted.
 */
namespace Alsaren.DataManager.Infrastructure {
    /// <summary>
    /// Imaging display modes.
    /// </summary>
    public enum FImModesEnum {
        Tissue,
        ColorPowerVelocity,
        ColorVelocity,
        ColorPowerVelocityArbitration,
        ColorVelocityArbitration,
        ColorDirPower,
        ColorPower,
        ColorVariance,
        ColorVelocityVariance,
        ColorPDI,
        B2DColorVel,
        B2DColorDirM,
        PwSpectralTissue,
        CwSpectral,
        M2DPower,
        M2DVelocity,
        M2DVariance,
        P2DPower,
        P2DPowerContrast,
        P2DVelocity,
        P2DVelocityVariance,
        P2DPowerVariance,
        MTissue,
        AnatomicalM,
        CMF2DMode,
        BTM2DTissue,
        BTMVelTissue,
        BTMDivTissue
    }
}
