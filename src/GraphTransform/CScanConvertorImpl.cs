/*
 * Builds lookup tables that map beam-ordered sample vectors onto a screen grid, then renders
 * images through them. Callers first push geometry, grid and mode settings through SetParameter,
 * which stores each per-section value in the slot chosen by the mode string ("Tissue" to section
 * 0, "Flow" or "PPI" to section 1). Initialize then has one table builder per active section build
 * a sector or linear table, and copies those tables and sizes into an info object whose subclass
 * matches the display mode. Convert and DuplexConvert pass that info, the stream pointers, the
 * color tables and the pitch to the rendering routines, so Initialize must run for the current
 * mode before either is called.
 */
using System;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.MathLib;
using Alsaren.ProcessUnits.DisplayLib;
using Alsaren.ScanHq.Common;
using Alsaren.ScanHq.Utilities;

namespace Alsaren.GraphTransform
{
    internal class CScanConvertorImpl : CScanConvertIF
    {
        /// <summary>
        /// Every per-section array is sized to this, and the constructor clamps the requested
        /// section count to it, but SetParameter and GetParameter only ever address sections 0 and
        /// 1.
        /// </summary>
        private const int ScanSections = 5;

        public FImModesEnum m_DisplayMode;
        /// <summary>
        /// One table builder per simplex scan, created in the constructor; Initialize rebuilds
        /// entry 0 and, in two-scan modes, entry 1, and InitializeScanConvertInfo reads their
        /// finished tables.
        /// </summary>
        public Vector<CScanConvertTableSetupT> m_TableMaker;
        public int m_noSimplexScans;
        /// <summary>
        /// Screen transform geometry set through SetParameter: origin, axis directions, physical
        /// maximum values and screen grid size, shared by every section.
        /// </summary>
        public DVector3D m_TSOrigo = new DVector3D();
        public DVector3D m_TSXDir = new DVector3D();
        public DVector3D m_TSYDir = new DVector3D();
        public DVector3D m_TSMaxValues = new DVector3D();
        public IVector3D m_TSGridSize = new IVector3D();
        public IVector3D m_AMMTSGridSize = new IVector3D();

        /// <summary>
        /// Read by its first character, S for sector and L for linear. Only section 0 gets a
        /// default, so section 1 must be set through SetParameter before a two-scan Initialize
        /// reads it.
        /// </summary>
        public string[] m_GridType = new string[ScanSections];
        public int[] m_vectorIncrement = new int[ScanSections];
        /// <summary>
        /// Per-section beam origin: OrigoZ shifts the depths and the screen origin passed to the
        /// table builders, and OrigoX offsets the start angle of a linear grid.
        /// </summary>
        public double[] m_OrigoX = new double[ScanSections];
        public double[] m_OrigoZ = new double[ScanSections];
        public double[] m_ROCX = new double[ScanSections];
        public double[] m_DepthStart = new double[ScanSections];
        public double[] m_DepthEnd = new double[ScanSections];
        /// <summary>
        /// Column 0 holds the tilt angle and column 1 the width angle, set through VectorWfTilt and
        /// VectorWfWidth.
        /// </summary>
        public double[,] m_VectorTiltWidthAngles = new double[ScanSections, 2];
        public IVector3D[] m_GridSize = new IVector3D[ScanSections];
        public int m_record;
        /// <summary>
        /// Per-section beam angle lists, created empty in the constructor, filled by VectorWfAngles
        /// and handed to the table builders.
        /// </summary>
        public Vector<double>[] m_VectorAngleArray;
        public bool m_rotated;
        public bool[] m_VirtualConvex = new bool[ScanSections];
        /// <summary>
        /// CommonSetup resets this to BytePtr.Zero; InitializeScanConvertInfo hands it to flow info
        /// objects.
        /// </summary>
        public BytePtr m_ArbitrationTable;
        public Vector<double>[] m_PixelPoints;
        public int[] m_BaseLineShift = new int[ScanSections];

        /// <summary>
        /// Replaced on every InitializeScanConvertInfo call; its runtime type follows
        /// m_DisplayMode, and Convert and DuplexConvert cast it to the subclass they need.
        /// </summary>
        public CScanConvertInfoBase m_info;

        /// <summary>
        /// Per-section display type codes: CommonSetup defaults them to 1 and 3, SetParameter
        /// accepts only 0 to 6 for the primary, and DuplexConvert passes section 1's pair.
        /// </summary>
        public int[] m_DisplayTypePrimary = new int[ScanSections];
        public int[] m_DisplayTypeSecondary = new int[ScanSections];

        public bool m_duplexScan;
        public bool m_onlyColor;

        /// <summary>
        /// Stream type names and pointers read by the render methods: type 1 must be "Tissue", and
        /// type 2 "Flow" or "PPI" for the duplex paths.
        /// </summary>
        public string m_streamType1;
        public IntPtr m_stream1;

        public ColorTable m_colorTable1;

        /// <summary>
        /// Passed only on the Tissue plus Flow rendering path.
        /// </summary>
        public IntPtr m_streamArb;

        public string m_streamType2;
        public IntPtr m_stream2;

        public ColorTable m_colorTable2;

        /// <summary>
        /// Treated as a byte pitch and divided by 4 before rendering to give a stride in 32-bit
        /// pixels; a pitch of 4096 becomes 1024.
        /// </summary>
        public uint m_pitch;

        /// <summary>
        /// The display modes SetParameter accepts; any other mode is refused.
        /// </summary>
        private static FImModesEnum[] dispModes = new FImModesEnum[]
            {
                FImModesEnum.Tissue, FImModesEnum.ColorPowerVelocity, FImModesEnum.ColorVelocity, FImModesEnum.ColorPowerVelocityArbitration,
                FImModesEnum.PwSpectralTissue,
                FImModesEnum.CwSpectral, FImModesEnum.M2DPower, FImModesEnum.M2DVelocity,
                FImModesEnum.M2DVariance,
                FImModesEnum.ColorVelocityArbitration, FImModesEnum.ColorDirPower,
                FImModesEnum.B2DColorVel, FImModesEnum.ColorPower, FImModesEnum.ColorVariance,
                FImModesEnum.ColorVelocityVariance, FImModesEnum.ColorPDI, FImModesEnum.B2DColorDirM,
                FImModesEnum.BTM2DTissue, FImModesEnum.BTMVelTissue, FImModesEnum.BTMDivTissue
            };

        /// <summary>
        /// Display modes for which Initialize builds no tables and returns true at once; ContainsM
        /// searches this list.
        /// </summary>
        private static FImModesEnum[] mmModes = new FImModesEnum[]
            {
                FImModesEnum.M2DPower, FImModesEnum.M2DVelocity, FImModesEnum.M2DVariance, FImModesEnum.P2DPower,
                FImModesEnum.P2DPowerContrast, FImModesEnum.P2DVelocity, FImModesEnum.P2DVelocityVariance,
                FImModesEnum.P2DPowerVariance, FImModesEnum.MTissue, FImModesEnum.AnatomicalM
            };

        /// <summary>
        /// When true, both render methods read tissue samples from m_antiAliasImgRes instead of
        /// m_stream1; this class only ever sets it to false.
        /// </summary>
        public bool m_bAntiAliasFilterSuccess;
        public AntiAliasFilter m_antiAliasFilter = new AntiAliasFilter();
        /// <summary>
        /// Starts with length 0; InitializeScanConvertInfo resizes it to beam count times vector
        /// increment.
        /// </summary>
        public NativeArray m_antiAliasImgRes = new NativeArray(0L);
        private uint _backgroundColor;

        /// <summary>
        /// Clamps scanN to ScanSections, so m_TableMaker never holds more builders than the
        /// per-section arrays have slots; scanN 7 becomes 5. The angle and pixel-point vectors are
        /// created for all five sections regardless of scanN.
        /// </summary>
        internal CScanConvertorImpl(int scanN, ImagePP pRes) : base(pRes)
        {
            if (scanN > ScanSections)
            {
                scanN = ScanSections;
            }

            m_VectorAngleArray = new Vector<double>[ScanSections];
            m_PixelPoints = new Vector<double>[ScanSections];
            for (int scanId = 0; scanId < ScanSections; scanId++)
            {
                m_VectorAngleArray[scanId] = new Vector<double>();
                m_PixelPoints[scanId] = new Vector<double>();
            }

            m_noSimplexScans = scanN;

            // The factory lambda gives each builder its own BicubicInterP2x4 interpolator.
            m_TableMaker = new Vector<CScanConvertTableSetupT>(scanN, () => new CScanConvertTableSetupT(new BicubicInterP2x4()));


            m_bAntiAliasFilterSuccess = false;
            // Must follow the assignment of m_noSimplexScans, since CommonSetup loops over that
            // count.
            CommonSetup();
        }

        /// <summary>
        /// Disposes the table builders, the filter and the filter buffer, nulling each field, so a
        /// second call skips work that is already done.
        /// </summary>
        protected override void OnDispose()
        {
            base.OnDispose();
            if (m_TableMaker != null)
            {
                for (int i = 0; i < m_TableMaker.Count; i++)
                {
                    m_TableMaker[i].Dispose();
                }

                m_TableMaker = null;
            }
            if (m_antiAliasFilter != null)
            {
                m_antiAliasFilter.Dispose();
                m_antiAliasFilter = null;
            }
            if (null != m_antiAliasImgRes)
            {
                m_antiAliasImgRes.Dispose();
                m_antiAliasImgRes = null;
            }
        }
   

        /// <summary>
        /// Stores one setting. The mode string picks section 0 or 1 for per-section values; global
        /// values ignore it but still need a known mode. Returns false for an unknown mode, grid
        /// letter, display mode or out-of-range primary type; a paramId with no case falls through
        /// and returns true. Each cast expects the exact boxed type for its parameter.
        /// </summary>
        public override bool SetParameter(RecordParams paramId, string mode, object value)
        {
            bool ok = true;
            // The mode is decoded before paramId is looked at, so even a global setting is refused
            // under an unknown mode.
            int iMode = DecodeDisplayMode(mode, "SetParameter");
            if (iMode < 0)
            {
                return false;
            }

            switch (paramId)
            {
                case RecordParams.TSOrigin:
                    m_TSOrigo = (DVector3D)value;
                    ok = true;
                    break;
                case RecordParams.TSXDir:
                    m_TSXDir = (DVector3D)value;
                    ok = true;
                    break;
                case RecordParams.TSYDir:
                    m_TSYDir = (DVector3D)value;
                    ok = true;
                    break;
                case RecordParams.TSPhyMaxValues:
                    m_TSMaxValues = (DVector3D)value;
                    ok = true;
                    break;
                case RecordParams.TSGridSize:
                    m_TSGridSize = (IVector3D)value;
                    ok = true;
                    break;
                case RecordParams.AMMTSGridSize:
                    m_AMMTSGridSize = (IVector3D)value;
                    ok = true;

                    break;
                case RecordParams.GridType:
                    ok = true;
                    string gridType = (string)value;
                    // Only the first character is checked: any string beginning with S is stored
                    // as "Sector" and with L as "Linear"; an empty string fails on gridType[0].
                    if (gridType[0] == 'S')
                    {
                        m_GridType[iMode] = "Sector";
                    }
                    else if (gridType[0] == 'L')
                    {
                        m_GridType[iMode] = "Linear";
                    }
                    else
                    {
                        Logger.WriteLineError("GraphTransform: Unknown grid: {0}", gridType);
                        return false;
                    }

                    break;
                case RecordParams.VectorIncrement:
                    m_vectorIncrement[iMode] = (int)value;
                    //vectorIncrement需要除以2
                    if (mode == "Flow")
                    {
                        // Integer division, so 7 becomes 3; "PPI" also maps to section 1 but keeps
                        // the full value.
                        m_vectorIncrement[iMode] = ((int)value) / 2;
                    }
                    ok = true;
                    break;
                case RecordParams.Record:
                    m_record = (int)value;
                    ok = true;
                    break;
                case RecordParams.CFMArbitrationTable:
                    // Stored under any mode; it is used only when InitializeScanConvertInfo builds
                    // a flow info object.
                    m_ArbitrationTable = new BytePtr((IntPtr)value);
                    ok = true;
                    break;
                case RecordParams.BaseLineShift:
                    m_BaseLineShift[iMode] = (int)value;
                    ok = true;
                    break;
                case RecordParams.VectorWfOrigin:
                    // The vector's Y component is stored as the Z origin.
                    DVector3D eVectorWfOriginValue = (DVector3D)value;
                    m_OrigoX[iMode] = eVectorWfOriginValue.X;
                    m_OrigoZ[iMode] = eVectorWfOriginValue.Y;
                    ok = true;
                    break;
                case RecordParams.VectorWfOriginX:
                    m_OrigoX[iMode] = System.Convert.ToDouble(value);
                    ok = true;
                    break;
                case RecordParams.VectorWfOriginZ:
                    m_OrigoZ[iMode] = System.Convert.ToDouble(value);
                    ok = true;
                    break;
                case RecordParams.VectorWfRocX:
                    m_ROCX[iMode] = System.Convert.ToDouble(value);
                    ok = true;
                    break;
                case RecordParams.VectorWfTilt:
                    m_VectorTiltWidthAngles[iMode, 0] = System.Convert.ToDouble(value);
                    ok = true;
                    break;
                case RecordParams.VectorWfWidth:
                    m_VectorTiltWidthAngles[iMode, 1] = System.Convert.ToDouble(value);
                    ok = true;
                    break;
                case RecordParams.VectorWfDepthStart:
                    m_DepthStart[iMode] = System.Convert.ToDouble(value);
                    ok = true;
                    break;
                case RecordParams.VectorWfDepthEnd:
                    m_DepthEnd[iMode] = System.Convert.ToDouble(value);
                    ok = true;
                    break;
                case RecordParams.VectorWfAngles:
                    m_VectorAngleArray[iMode].CopyFrom((double[])value);
                    ok = true;
                    break;
                case RecordParams.BeamGridSize:
                    m_GridSize[iMode] = (IVector3D)value;
                    ok = true;
                    break;
                case RecordParams.TransformOnGPU:
                    m_rotated = (bool)value;
                    ok = true;
                    break;
                case RecordParams.VectorWfVirtualOrigin:
                    m_VirtualConvex[iMode] = (bool)value;
                    ok = true;
                    break;
                case RecordParams.DisplayMode:
                    // Goes through Convert.ToInt32, so any convertible numeric value is accepted
                    // before it is matched against dispModes.
                    FImModesEnum eDisplayModeValue = (FImModesEnum)System.Convert.ToInt32(value);
                    // An unmatched mode leaves m_DisplayMode unchanged and is reported as false.
                    ok = false;
                    for (int i = 0; i < dispModes.Length; i++)
                    {
                        if (eDisplayModeValue == dispModes[i])
                        {
                            m_DisplayMode = dispModes[i];
                            ok = true;
                            break;
                        }
                    }
                    if (!ok)
                    {
                        Logger.WriteLineError("GraphTransform: Unknown DisplayMode");
                        return false;
                    }
                    break;
                case RecordParams.DisplayTypePrimary:
                    int dTypePrimaryValue = (int)value;
                    // Only 0 to 6 are stored; out-of-range values are logged and refused.
                    if (dTypePrimaryValue > 6 || dTypePrimaryValue < 0)
                    {
                        Logger.WriteLineError("GraphTransform: Unknown value: {0}", dTypePrimaryValue);
                        return false;
                    }
                    m_DisplayTypePrimary[iMode] = dTypePrimaryValue;
                    ok = true;
                    break;
                case RecordParams.MonoAntiFilterLevel:
                    // Forwarded to the anti-alias filter instead of being stored per section.
                    m_antiAliasFilter.setParameter(AntiAliasFilterParams.Anti_FilterLevel, (int)value);
                    ok = true;
                    break;
                case RecordParams.PixelPoints:

                    m_PixelPoints[iMode].CopyFrom((double[])value);
                    ok = true;
                    break;

            }
            return ok;

        }

        /// <summary>
        /// Reads back only BeamGridSize, VectorIncrement and Record; "Flow" and "PPI" both read
        /// section 1, as in SetParameter.
        /// </summary>
        public override bool GetParameter(RecordParams paramId, string mode, out object value)
        {
            value = null;
            bool ok = false;

            int iMode;
            // Same mapping as DecodeDisplayMode, though this log line omits the method name.
            if (mode == "Tissue")
            {
                iMode = 0;
            }
            else if (mode == "Flow" || mode == "PPI")
            {
                iMode = 1;
            }
            else
            {
                Logger.WriteLineError("GraphTransform: Unknown mode: {0}", mode);
                return ok;
            }


            // ok is still false here, so the switch always runs; any other paramId returns false
            // with value null.
            if (!ok)
            {
                switch (paramId)
                {
                    case RecordParams.BeamGridSize:
                        value = m_GridSize[iMode];
                        ok = true;
                        break;
                    case RecordParams.VectorIncrement:
                        value = m_vectorIncrement[iMode];
                        ok = true;
                        break;
                    case RecordParams.Record:
                        value = m_record;
                        ok = true;
                        break;
                    default:
                        break;
                }
            }
            return ok;
        }

        /// <summary>
        /// Maps the mode name to a section index: "Tissue" to 0, "Flow" and "PPI" both to 1,
        /// anything else to -1 after logging with the caller's name. Matching is exact and
        /// case-sensitive.
        /// </summary>
        private int DecodeDisplayMode(string mode, string method)
        {
            int i;
            if (mode == "Tissue")
            {
                i = 0;
            }
            else if (mode == "Flow")
            {
                i = 1;
            }
            else if (mode == "PPI")
            {
                i = 1;
            }
            else
            {
                Logger.WriteLineError("GraphTransform: {0}: Unknown mode: {1}", method, mode);
                return -1;
            }

            return i;
        }

        /// <summary>
        /// Sets the defaults: an empty screen grid, sector geometry for section 0, Tissue display
        /// mode, no arbitration table, and display types 1 and 3 with no baseline shift for each
        /// simplex scan.
        /// </summary>
        private void CommonSetup()
        {
            m_TSGridSize = new IVector3D(0, 0);
            m_AMMTSGridSize = new IVector3D(0, 0);
            m_GridType[0] = "Sector";

            m_DisplayMode = FImModesEnum.Tissue;

            // Sections at or beyond m_noSimplexScans keep the array defaults of 0 and false.
            for (int i = 0; i < m_noSimplexScans; i++)
            {
                m_BaseLineShift[i] = 0;
                m_VirtualConvex[i] = false;
                m_DisplayTypePrimary[i] = 1;
                m_DisplayTypeSecondary[i] = 3;
            }

            m_ArbitrationTable = BytePtr.Zero;
        }

        private bool ContainsM(FImModesEnum displayMode)
        {
            for (int i = 0; i < mmModes.Length; i++)
            {
                if (displayMode == mmModes[i])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the tables and info object for the current display mode. M-type modes and
        /// PwSpectralTissue return true with no tables, leaving m_info as it was. Tables are built
        /// before the info object because the info copies their tables.
        /// </summary>
        public override bool Initialize()
        {
            if (ContainsM(m_DisplayMode) || m_DisplayMode == FImModesEnum.PwSpectralTissue)
            {
                return true;
            }

            int noActiveScans = 1;
            bool flowType = false;
            bool ok;
            // Color modes in this list build tables for sections 0 and 1; every other mode builds
            // only section 0.
            if (m_DisplayMode == FImModesEnum.ColorPowerVelocity || m_DisplayMode == FImModesEnum.ColorVelocity ||
                m_DisplayMode == FImModesEnum.ColorVariance || m_DisplayMode == FImModesEnum.ColorPDI ||
                m_DisplayMode == FImModesEnum.ColorVelocityVariance || m_DisplayMode == FImModesEnum.ColorPowerVelocityArbitration ||
                m_DisplayMode == FImModesEnum.ColorVelocityArbitration || m_DisplayMode == FImModesEnum.ColorDirPower ||
                m_DisplayMode == FImModesEnum.B2DColorVel || m_DisplayMode == FImModesEnum.ColorPower)
            {
                noActiveScans = 2;
                flowType = true;
            }
            else if (m_DisplayMode == FImModesEnum.ColorDirPower)
            {
                noActiveScans = 2;
                flowType = false;
            }

            ok = InitializeForProbeType(noActiveScans, flowType);
            if (!ok)
            {
                Logger.WriteLineError("GraphTransform: Initialization was failed");
                return ok;
            }

            // Reached only when every active section built; a failure above returns before m_info
            // is replaced.
            ok = InitializeScanConvertInfo();

            return ok;
        }

        /// <summary>
        /// Invalidates and then rebuilds the table of each active section, choosing sector or
        /// linear building by the grid letter. Depths passed to the builders are taken relative to
        /// the section's Z origin, and the screen origin's Y is reduced by it; DepthStart 10,
        /// DepthEnd 150 and OrigoZ 5 give 5 and 145.
        /// </summary>
        private bool InitializeForProbeType(int noActiveScans, bool flowType)
        {
            bool ok;

            for (int i = 0; i < noActiveScans; i++)
            {
                m_TableMaker[i].InvalidateTable();
            }

            ok = false;
            // The first section that fails stops the build and makes ok false; an unknown grid
            // letter leaves ok as it was.
            for (int i = 0; i < noActiveScans; i++)
            {
                DVector3D origo = m_TSOrigo;
                origo.Y -= m_OrigoZ[i];
                // Matches the first-character form SetParameter stores.
                if (m_GridType[i][0] == 'S')
                {
                    ok = m_TableMaker[i].InitializeSectorTransformLut(
                        m_GridSize[i].X,
                        m_GridSize[i].Y,
                        m_vectorIncrement[i],
                        m_TSGridSize,
                        new[] { m_VectorTiltWidthAngles[i, 0], m_VectorTiltWidthAngles[i, 1] },
                        m_VectorAngleArray[i],
                        m_DepthStart[i] - m_OrigoZ[i],
                        m_DepthEnd[i] - m_OrigoZ[i],
                        m_OrigoZ[i],
                        origo,
                        m_TSXDir,
                        m_TSYDir,
                        m_TSMaxValues,
                        m_VirtualConvex[i],
                        m_ROCX[i],
                        m_PixelPoints[i]
                        );
                }
                else if (m_GridType[i][0] == 'L')
                {
                    // Centres a linear grid on its X origin: half the width to the left of OrigoX,
                    // so width 40 with OrigoX 3 starts at -17.
                    double startAngle = -m_VectorTiltWidthAngles[i, 1] / 2 + m_OrigoX[i];
                    ok = m_TableMaker[i].InitializeLinearTransformLut(
                        m_GridSize[i].X,
                        m_GridSize[i].Y,
                        m_vectorIncrement[i],
                        m_TSGridSize,
                        m_VectorTiltWidthAngles[i, 0],
                        startAngle,
                        m_VectorTiltWidthAngles[i, 1],
                        m_VectorAngleArray[i],
                        m_DepthStart[i] - m_OrigoZ[i],
                        m_DepthEnd[i] - m_OrigoZ[i],
                        origo,
                        m_TSXDir,
                        m_TSYDir,
                        m_TSMaxValues
                    );
                }
                // A failed section stops the loop, so later sections are not built.
                if (!ok)
                {
                    break;
                }
            }

            return ok;
        }

        /// <summary>
        /// Creates the info subclass for the display mode, fills the shared fields from section 0,
        /// sizes the anti-alias buffer and filter, then for two-scan modes adds section 1's tables.
        /// Returns true on every path.
        /// </summary>
        private bool InitializeScanConvertInfo()
        {
            m_info = null;
            bool singleMode = false;
            bool flowType = false;

            // This list is Initialize's two-section list without ColorDirPower, so a flow info
            // object is built only when section 1's table has been built too.
            if (m_DisplayMode == FImModesEnum.ColorPowerVelocity ||
                 m_DisplayMode == FImModesEnum.ColorVelocity || m_DisplayMode == FImModesEnum.ColorVariance ||
                 m_DisplayMode == FImModesEnum.ColorPDI ||
                 m_DisplayMode == FImModesEnum.ColorVelocityVariance || m_DisplayMode == FImModesEnum.ColorPowerVelocityArbitration ||
                 m_DisplayMode == FImModesEnum.ColorVelocityArbitration || m_DisplayMode == FImModesEnum.B2DColorVel ||
                 m_DisplayMode == FImModesEnum.ColorPower)
            {
                m_info = new CFlow2DScanConvertInfo();

                singleMode = false;
                flowType = true;
            }
            else if (m_DisplayMode == FImModesEnum.ColorDirPower)
            {
                m_info = new CPPI2DScanConvertInfo();
                singleMode = false;
                flowType = false;
            }
            else
            {
                // Every other mode, including Tissue and the BTM modes, gets single info built
                // from section 0 only.
                m_info = new CSingle2DScanConvertInfo();
                singleMode = true;
                flowType = false;
            }

            // All three subclasses derive from CSingle2DScanConvertInfo, so this cast always
            // succeeds.
            CSingle2DScanConvertInfo singleInfo = (CSingle2DScanConvertInfo)m_info;
            singleInfo.m_screenGridSizeX = m_TSGridSize.X;
            singleInfo.m_screenGridSizeY = m_TSGridSize.Y;

            // Section 0 supplies the primary tables for every info type.
            singleInfo.m_weightAddrLut = m_TableMaker[0].GetWeightAddrTable();
            singleInfo.m_pixelRunLut = m_TableMaker[0].GetPixelEntryTable();
            singleInfo.m_vectorIncrement = m_vectorIncrement[0];
            // Grid Y is used as the beam count here and as the filter's vector count below.
            singleInfo.m_noBeams = m_GridSize[0].Y;

            // Resizes only when the buffer is smaller than beams times vector increment or larger
            // by more than Consts.MemThreshold; 128 beams with increment 4 need 512, and a larger
            // buffer within the threshold is kept.
            if(m_antiAliasImgRes.Length < singleInfo.m_noBeams* singleInfo.m_vectorIncrement ||
                m_antiAliasImgRes.Length > singleInfo.m_noBeams* singleInfo.m_vectorIncrement + Consts.MemThreshold)
                m_antiAliasImgRes.Resize(singleInfo.m_noBeams* singleInfo.m_vectorIncrement);
            m_antiAliasFilter.setInputOutputSamples(m_GridSize[0].X, m_TSGridSize.Y);
            m_antiAliasFilter.setParameter(AntiAliasFilterParams.Anti_VectorIncrement, m_vectorIncrement[0]);
            m_antiAliasFilter.setParameter(AntiAliasFilterParams.Anti_NumberOfVectors, m_GridSize[0].Y);
            // Runs after the sizes and parameters above are set, so the coefficients are generated
            // from the current geometry.
            m_antiAliasFilter.genFilterCoeffs();


            // All three flags are cleared on each build; no setting in this class turns them on.
            m_info.m_clearOutside = false;
            m_info.m_upSidedown = false;
            m_info.m_leftSideRight = false;

            if (!singleMode)
            {
                if (flowType)
                {
                    // Flow info takes section 1's tables and vector increment plus the arbitration
                    // table pointer.
                    CFlow2DScanConvertInfo info = (CFlow2DScanConvertInfo)m_info;
                    info.m_weightAddrLut2 = m_TableMaker[1].GetWeightAddrTable();
                    info.m_pixelRunLut2 = m_TableMaker[1].GetPixelEntryTable();
                    info.m_vectorIncrement2 = m_vectorIncrement[1];
                    info.m_arbitrationLut = m_ArbitrationTable;

                    // ColorPowerVelocity, ColorVelocityVariance and ColorPowerVelocityArbitration
                    // use signed mode; ColorPDI also sets _isNpdi. The flags of a fresh info
                    // object start false.
                    if ((m_DisplayMode == FImModesEnum.ColorPowerVelocity) ||
                         (m_DisplayMode == FImModesEnum.ColorVelocityVariance) || (m_DisplayMode == FImModesEnum.ColorPowerVelocityArbitration))
                    {
                        info.m_signedMode = true;
                    }
                    else if ((m_DisplayMode == FImModesEnum.ColorVelocity) ||
                          (m_DisplayMode == FImModesEnum.ColorVariance) || (m_DisplayMode == FImModesEnum.ColorVelocityArbitration) || (m_DisplayMode == FImModesEnum.B2DColorVel) || (m_DisplayMode == FImModesEnum.ColorPower))
                    {
                        info.m_signedMode = false;
                    }
                    else if (m_DisplayMode == FImModesEnum.ColorPDI)
                    {
                        info._isNpdi = true;
                        info.m_signedMode = false;
                    }
                }
                else
                {
                    // PPI info also records section 1's beam count and turns the arbitration table
                    // off.
                    CPPI2DScanConvertInfo info = (CPPI2DScanConvertInfo)m_info;
                    info.m_weightAddrLut2 = m_TableMaker[1].GetWeightAddrTable();
                    info.m_pixelRunLut2 = m_TableMaker[1].GetPixelEntryTable();
                    info.m_vectorIncrement2 = m_vectorIncrement[1];
                    info.m_noBeams2 = m_GridSize[1].Y;
                    info.m_useArbTable = false;
                }
            }

            return true;
        }

        /// <summary>
        /// Renders a single tissue image. It needs m_streamType1 "Tissue" and positive screen and
        /// section 0 grid sizes; otherwise it logs and returns without rendering.
        /// </summary>
        public void Convert(NativeArray destination, IntRect dirtyRect)
        {

            if (m_streamType1 == "Tissue")
            {
                // A zero in any of the four sizes, such as a 0 by 600 screen grid, aborts the
                // render.
                if (m_TSGridSize.X <= 0 || m_TSGridSize.Y <= 0 || m_GridSize[0].X <= 0 || m_GridSize[0].Y <= 0)
                {
                    Logger.WriteLineError("GraphTransform: The space grid is invalid");
                    return;
                }

                ScanConvertFuncT.Create2DOnlyModeImageT(new BicubicInterP2x4(), (CSingle2DScanConvertInfo)m_info,
                    m_bAntiAliasFilterSuccess ? m_antiAliasImgRes.Start : m_stream1, m_colorTable1, m_pitch / 4u, destination, dirtyRect,_backgroundColor);

            }
            else
            {
                // Reached for any stream type other than "Tissue".
                Logger.WriteLineError("GraphTransform: only support 32 bits per pixel");
            }

        }

        /// <summary>
        /// Renders tissue combined with a second stream. Tissue plus Flow uses the flow info, the
        /// arbitration stream and section 1's display types; Tissue plus PPI uses the PPI info
        /// without them. m_info must have been built for the matching mode, or the cast throws
        /// InvalidCastException.
        /// </summary>
        public void DuplexConvert(NativeArray destination, IntRect dirtyRect)
        {
            if (m_streamType1 =="Tissue" && m_streamType2 =="Flow")
            {
                CFlow2DScanConvertInfo info = (CFlow2DScanConvertInfo)m_info;
                // Copied into the info on every call, so a change applies without re-initializing.
                info.m_colorPure = m_onlyColor;
                // The anti-aliased buffer replaces m_stream1 as tissue input only on the flow
                // path; the PPI path always reads m_stream1.
                if (m_bAntiAliasFilterSuccess)
                    ScanConvertFuncT.Create2DMixModeImageT(new BicubicInterP2x4(), info, m_antiAliasImgRes.Start,
                        m_streamArb, m_stream2, m_colorTable1,
                        m_colorTable2, m_pitch / 4u, destination, dirtyRect, m_DisplayTypePrimary[1],
                        m_DisplayTypeSecondary[1],_backgroundColor);
                else

                    ScanConvertFuncT.Create2DMixModeImageT(new BicubicInterP2x4(), info, m_stream1,
                        m_streamArb, m_stream2, m_colorTable1,
                        m_colorTable2, m_pitch / 4u, destination, dirtyRect, m_DisplayTypePrimary[1],
                        m_DisplayTypeSecondary[1],_backgroundColor);
            }
            else if(m_streamType1 =="Tissue" && m_streamType2 =="PPI")
            {
                CPPI2DScanConvertInfo info = (CPPI2DScanConvertInfo)m_info;
                ScanConvertFuncT.Create2DPPIModeImageT(new BicubicInterP2x4(), info, m_stream1,
                    m_stream2, m_colorTable1, m_colorTable2, m_pitch / 4u, destination, dirtyRect);

            }
            else
            {
                // Reached for every stream pair other than Tissue with Flow or Tissue with PPI.
                Logger.WriteLineError("GraphTransform: only support 32 bits per pixel");
            }
        }
    }
}
