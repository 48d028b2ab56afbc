/*
 * Holds the settings one scan-conversion pass reads. The base class carries screen grid size, beam
 * count, vector increment and three flip flags, and each subclass adds what its mode needs. The
 * single class adds one pixel-run table and one weight-address table, the duplex class adds a
 * second set for a second scan, the PPI class adds a table switch, and the flow class adds sign
 * flags and an arbitration table.
 */
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Utilities;
using Alsaren.MathLib;


namespace Alsaren.GraphTransform
{
    public class CScanConvertInfoBase
    {
        public bool m_clearOutside;
        public bool m_upSidedown;
        public bool m_leftSideRight;

        public int m_screenGridSizeX;
        public int m_screenGridSizeY;

        public int m_vectorIncrement;
        public int m_noBeams;
    }

    public class CSingle2DScanConvertInfo : CScanConvertInfoBase
    {
        public CPixelScanEntry[] m_pixelRunLut;
        public NativeArray m_weightAddrLut;
    }

    public class CDuplex2DScanConvertInfo : CSingle2DScanConvertInfo
    {
        public int m_vectorIncrement2;
        public int m_noBeams2;

        public CPixelScanEntry[] m_pixelRunLut2;
        public NativeArray m_weightAddrLut2;
    }

    public class CPPI2DScanConvertInfo : CDuplex2DScanConvertInfo
    {
        public bool m_useArbTable;
    }

    public class CFlow2DScanConvertInfo : CDuplex2DScanConvertInfo
    {
        public bool m_signedMode;
        public BytePtr m_arbitrationLut;

        public int m_arbitrationLutSize;
        public bool m_signedPDI;
        public bool m_colorPure;
        public bool _isNpdi;
    }
}
