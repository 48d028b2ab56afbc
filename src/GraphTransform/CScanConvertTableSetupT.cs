/*
 * Builds the lookup tables a scan converter uses to map each screen pixel to a point between beam
 * samples and beam vectors, for a linear scan (parallel, possibly steered vectors) or a sector
 * scan (fanned vectors). Each public Initialize…Lut method first calls Initialize, which sizes and
 * zeroes a native buffer holding one packed entry per pixel and allocates one pixel run per screen
 * row. It then walks the rows, works out each row's visible columns, and calls computeLut for each
 * pixel to pack the sample index, the vector index and their 1/16 weights. The sector path also
 * uses angle tables: trigonometric tables refilled in Initialize, and angle-to-vector and
 * angle-to-radius tables built on the first sector call and reused until InvalidateTable clears
 * the flag. Callers read the results through GetPixelEntryTable and GetWeightAddrTable.
 */
using System;
using System.Collections.Generic;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Utilities;
using Alsaren.MathLib;
using Alsaren.ScanHq.Common;
using Alsaren.ScanHq.Utilities;
namespace Alsaren.GraphTransform
{
    /// <summary>
    /// Owns the packed per-pixel buffer in native memory and releases it in Dispose; after Dispose,
    /// Initialize can no longer run because it reads the buffer's Length.
    /// </summary>
    internal class CScanConvertTableSetupT : IDisposable
    {
        private readonly IPolicy _policy;

        /// <summary>
        /// pixel runs for scan convertion
        /// </summary>
        private CPixelScanEntry[] m_pixelRuns;

        ///WeightAddr is encoded pixel index, vector index, sample index and weight indices and are computed in the initialization function.
        /// <summary>
        /// weighted address
        /// </summary>
        private NativeArray m_weightAddrLutBuffer = new NativeArray(0);

        /// <summary>
        /// number of vectors for scan convert
        /// </summary>
        private int m_numberOfVectors;

        /// <summary>
        /// number of samples for scan convert
        /// </summary>
        private int m_numberOfSamples;

        /// <summary>
        /// increment of vector for scan convert 
        /// </summary>
        private int m_vectorIncrement;

        /// <summary>
        /// size of screen grid
        /// </summary>
        private IVector3D m_screenGridSize;

        /// <summary>
        /// flag indicate whether vector table is initialized
        /// </summary>
        private bool m_vectorTablesInit;

        /// <summary>
        /// Angle to vector lut
        /// </summary>
        private Vector<int> m_vectorTable = new Vector<int>();

        /// <summary>
        /// Angle to radius lut
        /// </summary>
        private Vector<int> m_rTable = new Vector<int>();

        /// <summary>
        /// Angle to tan(angle) lut
        /// </summary>
        private float[] m_atanTable = new float[API.SCD_ANGLE_GRID];

        /// <summary>
        /// Angle to 1/cos(angle) lut
        /// </summary>
        private float[] m_invCosTable = new float[API.SCD_ANGLE_GRID];

        /// <summary>
        /// Angle to atan2(angle) lut
        /// </summary>
        private float[] m_atanTable2 = new float[API.SCD_ANGLE_GRID2];

        /// <summary>
        /// Angle to 1/cos2(angle) lut
        /// </summary>
        private float[] m_invCosTable2 = new float[API.SCD_ANGLE_GRID2];
        #region 构造与析构
        public CScanConvertTableSetupT(IPolicy policy)
        {
            this._policy = policy;
            // Starting false makes the first sector initialization build the angle-to-vector and
            // angle-to-radius tables.
            this.m_vectorTablesInit = false;
        }

        public void Dispose()
        {
            // The null check and the reset make a second Dispose call do nothing.
            if (m_weightAddrLutBuffer != null)
            {
                m_weightAddrLutBuffer.Dispose();
                m_weightAddrLutBuffer = null;
            }
        }

        /// <summary>
        /// The cached vector and radius tables depend on the vector angles, the beam edge angles
        /// and the sample spacing of the sector call that built them. This must therefore run
        /// before a sector call whose inputs differ. It only clears the flag, and the next sector
        /// call rebuilds the tables.
        /// </summary>
        public void InvalidateTable()
        {
            this.m_vectorTablesInit = false;
        }
        #endregion
        #region 访问缓冲区
        /// <summary>
        /// Returns the array itself, with one entry per screen row and inclusive m_xStart..m_xEnd.
        /// Initialize replaces the array, so a reference taken earlier keeps the old rows.
        /// </summary>
        public CPixelScanEntry[] GetPixelEntryTable()
        {
            return m_pixelRuns;
        }

        /// <summary>
        /// Returns the buffer itself. The entry at y * screen width + x packs the weights in bits
        /// 0–7 and the sample-plus-vector address from bit 8 up, and 0 marks pixels outside the
        /// beam data.
        /// </summary>
        public NativeArray GetWeightAddrTable()
        {
            return m_weightAddrLutBuffer;
        }
        #endregion
        #region 内部计算
        /// <summary>
        /// Maps a direction (x, y) to a value in [0, 4] that rises with the counterclockwise angle
        /// without calling atan. Each quadrant covers one unit, set by the share of |y| or |x| in
        /// |x| + |y|. For example, (1, 1) gives 0.5, (-1, 1) gives 1.5, (-1, -1) gives 2.5 and (1,
        /// -1) gives 3.5.
        /// </summary>
        private float diangle(float x, float y)
        {
            if (y >= 0)
            {
                if (x >= 0)
                    {return y / (x + y);}
                else
                    {return 1 - x / (-x + y);}
            }
            else
            {
                if (x < 0)
                    {return 2 - y / (-x - y);}
                else
                    {return 3 + x / (x - y);}
            }
        }
        /// <summary>
        /// Initialize scan convert data
        /// </summary>
        /// <param name="numberOfVectors">number of vectors</param>
        /// <param name="numberOfSamples">number of samples</param>
        /// <param name="vectorIncrement">increment of vector</param>
        /// <param name="ScreenGridSize">size of screen grid</param>
        private void Initialize(int numberOfVectors, int numberOfSamples, int vectorIncrement,
            IVector3D ScreenGridSize)
        {
            this.m_numberOfVectors = numberOfVectors;
            this.m_numberOfSamples = numberOfSamples;
            this.m_vectorIncrement = vectorIncrement;
            this.m_screenGridSize = ScreenGridSize;
            // The count is four units per pixel plus four spare pixels. The same count drives both
            // the resize check and MemZero, so the whole span starts at 0, which is the outside
            // value for every pixel the row loops never visit.
            int weightAddrInPixels = (m_screenGridSize.X * m_screenGridSize.Y + 4) * 4;
            // The buffer is reallocated only when it is too small or larger than needed by more
            // than Consts.MemThreshold, so small screen-size changes reuse the existing memory.
            if (m_weightAddrLutBuffer.Length < weightAddrInPixels
                || m_weightAddrLutBuffer.Length > weightAddrInPixels + Consts.MemThreshold)
                {m_weightAddrLutBuffer.Resize(weightAddrInPixels);}
            NativeMemory.MemZero(m_weightAddrLutBuffer.Start, weightAddrInPixels);
            InitInterpolationCoefs();
            // Both trigonometric tables must be filled before the sector path builds its vector
            // and radius tables from them.
            InitTrigonometricLut();
            InitTrigonometricLut2();
            // Holds one run per screen row; both public methods assign every row.
            m_pixelRuns = new CPixelScanEntry[ScreenGridSize.Y];
        }

        private bool InitTrigonometricLut()
        {
            // Entry i stands for the tangent -4 + i * 8 / (SCD_ANGLE_GRID - 1), so the table spans
            // tangents from -4 to 4 and stores the matching angle in radians. The sector lookup
            // builds its index from x0 / y0 on the same -4..4 scale.
            float step = 8.0f / (API.SCD_ANGLE_GRID - 1);
            float angle = -4.0f;
            for (int i = 0; i < API.SCD_ANGLE_GRID; i++)
            {
                m_atanTable[i] = (float)Math.Atan(angle);
                // The secant turns a depth into a distance along the ray at that angle;
                // InitVectorTable scales it into the radius table.
                m_invCosTable[i] = (float)(1 / Math.Cos(m_atanTable[i]));
                angle += step;
            }
            return true;
        }

        private bool InitTrigonometricLut2()
        {
            bool bRepeat = true;
            float step = 4.0f / (API.SCD_ANGLE_GRID2 - 1);
            // Entries follow the diangle value, starting one step above 2 and rising. On reaching
            // 4 the value restarts at 0 once, so the table runs 2..4 and then 0..2. This is why
            // the wide-sector lookup shifts its diangle value by 2 before indexing.
            float angle = (float)(2.0 + step);
            for (int i = 0; i < API.SCD_ANGLE_GRID2; i++)
            {
                float denominator;
                float numerator;
                float anglet = 0.0f;
                // Each branch inverts diangle for one quadrant. The lookup calls diangle with (y0,
                // x0), so a value a in [0, 1] means x0 / y0 = a / (1 - a), and the stored angle is
                // atan(x0 / y0). For example, a = 0.5 gives atan(1), about 0.785. The other
                // branches add or subtract pi, so the stored angles run from -pi to pi.
                if (angle <= 1)
                {
                    denominator = 1.0f - angle;
                    numerator = angle;
                    // At a = 1 the direction lies along the lateral axis, so pi / 2 is stored
                    // directly instead of dividing by zero.
                    if (denominator == 0)
                        {anglet = (float)Math.PI / 2.0f;}
                    else
                        {anglet = (float)Math.Atan(numerator / denominator);}
                }
                else if (angle <= 2)
                {
                    denominator = 1.0f - angle;
                    numerator = 2.0f - angle;
                    anglet = (float)(Math.Atan(numerator / denominator) + API.PI);
                }
                else if (angle <= 3)
                {
                    denominator = angle - 3.0f;
                    numerator = 2.0f - angle;
                    if (denominator == 0)
                        {anglet = (float)(-Math.PI / 2);}
                    else
                        {anglet = (float)(Math.Atan(numerator / denominator) - API.PI);}
                }
                else if (angle < 4)
                {
                    denominator = angle - 3.0f;
                    numerator = angle - 4.0f;
                    anglet = (float)Math.Atan(numerator / denominator);
                }
                m_atanTable2[i] = anglet;
                m_invCosTable2[i] = (float)(1 / Math.Cos(m_atanTable2[i]));
                angle += step;
                // bRepeat allows the wrap from 4 back to 0 only once, so the second half of the
                // table counts up from 0 toward 2.
                if (angle >= 4 & bRepeat)
                {
                    angle = 0;
                    bRepeat = false;
                }
            }
            return true;
        }

        /// <summary>
        /// Fills m_vectorTable and m_rTable, which must already be sized SCD_ANGLE_GRID, by walking
        /// the grid angles and the vector angles together. angleArray must rise, because i only
        /// moves forward. Entries below StartAngle get -16, entries between the edges get the
        /// interpolated vector position in 1/16 units, and the rest get vectors * 16.
        /// </summary>
        private bool InitVectorTable(IList<double> angleArray, double StartAngle, double EndAngle,
            double invDepthIncrement)
        {
            int vectors = angleArray.Count;
            int i = 0;
            int j = 0;
            while (j < API.SCD_ANGLE_GRID && m_atanTable[j] < StartAngle)
            {
                m_vectorTable[j] = -16;
                m_rTable[j] = 0;
                j++;
            }
            while (j < API.SCD_ANGLE_GRID && m_atanTable[j] < EndAngle)
            {
                float angle = m_atanTable[j];
                // Advances to the last vector whose angle is at or below this grid angle. Reaching
                // the last vector ends the middle loop, and the trailing loop then marks all
                // remaining entries as past the end.
                while (i < vectors - 1 && angle >= angleArray[i + 1])
                {
                    i++;
                }
                if (i >= vectors - 1)
                {
                    break;
                }
                // Interpolates linearly between neighbouring vectors. With vector angles -0.5, 0
                // and 0.5, a grid angle of 0.25 gives i = 1 and vectorp = 1 + 0.25 / 0.5 = 1.5,
                // stored as 24.
                float vectorp = (float)(i + (angle - angleArray[i]) / (angleArray[i + 1] - angleArray[i]));
                // Grid angles at or above StartAngle but below the first vector angle would give a
                // negative position, so they are pinned to vector 0.
                if (vectorp < 0.0f)
                {
                    vectorp = 0.0f;
                }
                m_vectorTable[j] = (int)(0.5f + 16 * vectorp);
                // Holds the radius factor per unit of depth, in 1/16 sample units. A depth y0 at
                // this angle lies y0 / cos(angle) from the origin, so y0 * entry is 16 * distance
                // / sample spacing. Entries outside the beam stay 0.
                m_rTable[j] = (int)(0.5 + 16 * m_invCosTable[j] * invDepthIncrement);
                j++;
            }
            while (j < API.SCD_ANGLE_GRID)
            {
                m_vectorTable[j] = vectors * 16;
                m_rTable[j] = 0;
                j++;
            }
            return true;
        }

        /// <summary>
        /// Same as InitVectorTable, but over the 65536-entry diangle-based tables. Vector positions
        /// are taken as evenly spaced by delta starting at StartAngle, so vector i + 1 starts at
        /// StartAngle + delta * (i + 1).
        /// </summary>
        private bool InitVectorTable2(IList<double> angleArray, double StartAngle, double EndAngle,
            double invDepthIncrement)
        {
            int vectors = angleArray.Count;
            int i = 0;
            int j = 0;
            // Only the first angle, the last angle and the count are read. Vector i is placed at
            // StartAngle + delta * i, not at angleArray[i].
            double delta = Math.Abs(angleArray[0] - angleArray[vectors - 1]) / (vectors - 1);
            while (j < API.SCD_ANGLE_GRID2 && m_atanTable2[j] < StartAngle)
            {
                m_vectorTable[j] = -16;
                m_rTable[j] = 0;
                j++;
            }
            while (j < API.SCD_ANGLE_GRID2 && m_atanTable2[j] < EndAngle)
            {
                float angle = m_atanTable2[j];
                while (i < vectors - 1 && angle >= StartAngle + delta * (i + 1))
                {
                    i++;
                }
                if (i >= vectors - 1)
                {
                    break;
                }
                // Example: StartAngle -1.5, delta 0.1 and angle -1.33 give i = 1 and vectorp = 1 +
                // (0.17 - 0.1) / 0.1 = 1.7, stored as 27.
                float vectorp = (float)(i + (angle - StartAngle - delta * i) / delta);
                if (vectorp < 0.0f)
                {
                    vectorp = 0.0f;
                }
                m_vectorTable[j] = (int)(0.5f + 16 * vectorp);
                // Same radius factor as InitVectorTable, taken from the second secant table. The
                // wide-sector caller reads it only in the Tview path, because its plain radius
                // comes from sqrt(x0² + y0²).
                m_rTable[j] = (int)(0.5 + 16 * m_invCosTable2[j] * invDepthIncrement);
                j++;
            }
            while (j < API.SCD_ANGLE_GRID2)
            {
                m_vectorTable[j] = vectors * 16;
                m_rTable[j] = 0;
                j++;
            }
            return true;
        }

        private void InitInterpolationCoefs()
        {
        }

        /// <summary>
        /// Packs one pixel's entry from sample and vector positions in 1/16 units. The limits
        /// (count - 1) * 16 keep the integer sample and vector at most count - 2, so the next
        /// sample and the next vector also exist. Any position out of range writes 0.
        /// </summary>
        private void computeLut(VIntPtr weightAddrLut, int x, int samplexInt, int vectorxInt, int lastSample,
            int lastVector, int vectorIncrement)
        {
            if ((samplexInt >= 0) && (vectorxInt >= 0) && (samplexInt < lastSample) && (vectorxInt < lastVector))
            {
                int sample0Int = samplexInt/16; // integer sample index
                int vector0Int = vectorxInt/16; // integer vector index
                int sample0 = samplexInt - sample0Int*16; // sample weight index
                int vector0 = vectorxInt - vector0Int*16; // vector weight index
                //if both weight indices are zero use 1 instead to avoid colored pixel bug.
                if ((sample0 + vector0) == 0) {sample0 = 1;}

                // The address counts samples along a vector and adds vectorIncrement per vector.
                // For example, samplexInt 37, vectorxInt 50 and vectorIncrement 256 give sample 2
                // with weight 5 and vector 3 with weight 2. The address is 2 + 3 * 256 = 770, so
                // the entry is (2 << 4) + 5 + (770 << 8) = 197157.
                int addr0 = sample0Int + vector0Int*vectorIncrement; //memory address of pixel
                // The sample weight uses bits 0–3 and the vector weight bits 4–7, each 0..15.
                // Because the rule above lifts a zero weight pair to 1, an in-range entry is never
                // 0, which leaves 0 to mean outside.
                weightAddrLut[x] = (vector0 << 4) + sample0 + (addr0 << 8);
            }
            else
            {
                weightAddrLut[x] = 0;
            }
        }


        /// <summary>
        /// Finds the depth za where the line through (x0, z0), at alphaApex from the depth axis,
        /// meets the circle of radius |ROC| centred at depth -|ROC|. Substituting x = a0 + t z into
        /// x² + z² + 2|ROC| z = 0 gives (1 + t²) z² + 2 a5 z + a0² = 0, and the code takes the root
        /// with +sqrt. xa is the lateral position at za, and alpha adds the steering angle. With
        /// alphaApex 0 and x0 0, both za and xa are 0.
        /// </summary>
        private void TransformToVectorParams(double x0, double z0, double alphaApex, double alphaSteer,
            double ROC, out double xa, out double za, out double alpha)
        {
            double _tanATApexc = Math.Tan(alphaApex);
            double _ap1 = (1 + _tanATApexc*_tanATApexc);
            double _a0 = x0 - z0*_tanATApexc;
            double _a5 = Math.Abs(ROC) + _tanATApexc*_a0;

            _a0 = _a0*_a0;
            za = Math.Sqrt(_a5*_a5 - _ap1*_a0) - _a5;
            if (Math.Abs(_ap1) > 0.000001)
                {za = za/_ap1;}
            else
                {za = 0.0;}
            xa = x0 + _tanATApexc*(za - z0);
            alpha = alphaApex + alphaSteer;
        }
        #endregion

        /// <summary>
        /// initialize linear transform lut
        /// </summary>
        /// <param name="numberOfSamples">num of samples</param>
        /// <param name="numberOfVectors">num of vectors</param>
        /// <param name="vectorIncrement">vector increment</param>
        /// <param name="screenGridSize">screen grid size</param>
        /// <param name="linearAngle">linear angle</param>
        /// <param name="horizontalOffset">horizontal offset</param>
        /// <param name="scanWidth">scan width</param>
        /// <param name="vectorOffsets">vector offsets</param>
        /// <param name="rIntervalStart">rInterval start</param>
        /// <param name="rIntervalEnd">rInterval end</param>
        /// <param name="origo"> probe face origo in xy plane</param>
        /// <param name="xDir">x0->x1 direction</param>
        /// <param name="yDir">y0->y0 direction</param>
        /// <param name="maxValues">probe parameter max values</param>
        /// <returns></returns>
        public bool InitializeLinearTransformLut(int numberOfSamples, int numberOfVectors, int vectorIncrement,
            IVector3D screenGridSize, double linearAngle, double horizontalOffset, double scanWidth,
            IList<double> vectorOffsets, double rIntervalStart, double rIntervalEnd,
            DVector3D origo, DVector3D xDir, DVector3D yDir, DVector3D maxValues)
        {
            // dVecInterval is the lateral spacing of the vectors, the scan width spread over n - 1
            // gaps. xInterval and yInterval are the physical size of one screen pixel.
            double dVecInterval = scanWidth/(numberOfVectors - 1);
            float xInterval = (float)maxValues.X/(screenGridSize.X - 1);
            float yInterval = (float)maxValues.Y/(screenGridSize.Y - 1);
            DVector3D dVectorX = norm2DPoint(xDir);
            DVector3D dVectorY = norm2DPoint(yDir);
            float rInterval = (float)(rIntervalEnd - rIntervalStart)/(numberOfSamples - 1);
            float invRInterval = 1/rInterval;
            // lA is sin(-linearAngle) and rlA is 1 / cos(-linearAngle). A depth d lies d * rlA
            // along a steered vector, and that distance shifts the vector sideways by distance *
            // lA. For linearAngle 0 these are 0 and 1.
            float lA = (float)Math.Sin(-linearAngle);
            float rlA = 1 / (float)Math.Cos(-linearAngle);

            float x00 = (float)origo.X;
            float y00 = (float)origo.Y;

            // Each pixel step carries the sign of the normalised direction, so for an x direction
            // of (-1, 0) each column step is -xInterval.
            float sfCart2XIntv = (float)(xInterval*dVectorX.X);
            float sfCart2YIntv = (float)(yInterval*dVectorY.Y);
            // Initialize runs before any row is written, because it resizes and zeroes the buffer
            // and replaces m_pixelRuns.
            Initialize(numberOfVectors, numberOfSamples, vectorIncrement, screenGridSize);

            float xsB = x00 - (float)horizontalOffset;
            float ysB = y00;
            for (int y = 0; y < screenGridSize.Y; y++)
            {
                // compute scan converter mapping for current screen y ray
                int xBeg, xEnd;
                int yt = y*screenGridSize.X;
                // All pixels in a row share one depth, so the sample position is computed once per
                // row. For example, depth 20, rIntervalStart 10, spacing 0.5 and no steering give
                // x = 20 and xInt = 320.
                float x = (ysB*rlA - (float)rIntervalStart)*invRInterval;
                int xInt = (int)(16*x);

                // r is the lateral offset of the vectors at this row's depth: the origin minus
                // horizontalOffset, plus the along-vector distance times lA.
                float r = (float)(xsB + (rIntervalStart + x*rInterval)*lA);
                // Exact equality with -1 selects the mirrored screen. The scan then ends at column
                // r / xInterval and starts scanWidth / xInterval columns earlier. Otherwise it
                // starts at -r / xInterval and extends to the right.
                if (dVectorX.X == -1.0)
                {
                    xEnd = (int)(r/xInterval);
                    xBeg = (int)(xEnd - scanWidth/xInterval);
                }
                else
                {
                    xBeg = (int)((-r)/xInterval);
                    xEnd = (int)(xBeg + scanWidth/xInterval);
                }
                // clip the scan line to the screen
                if (xBeg < 0)
                {
                    // After clipping, a scan that lies wholly off screen leaves xBeg above xEnd,
                    // so the column loop does nothing.
                    xBeg = 0;
                }
                if (xEnd > screenGridSize.X - 1)
                {
                    xEnd = screenGridSize.X - 1;
                }
                VIntPtr wAddr = new VIntPtr(m_weightAddrLutBuffer.Start);
                for (int xs = xBeg; xs <= xEnd; xs++)
                {
                    // Gives the vector position in 1/16 units: the column's lateral offset from
                    // vector 0 divided by the vector spacing. The sample position xInt is shared
                    // by the whole row.
                    int xx = (int)(((r + xs*sfCart2XIntv)/dVecInterval)*16);
                    computeLut(wAddr + yt, xs, xInt, xx, (numberOfSamples - 1)*16, (numberOfVectors - 1)*16,
                        vectorIncrement);
                }
                // Rows above the first sample get an empty run, with start at the screen width and
                // end 0. computeLut has already written 0 for their columns.
                if (xInt < 0)
                {
                    m_pixelRuns[y].m_xStart = screenGridSize.X;
                    m_pixelRuns[y].m_xEnd = 0;
                }
                else
                {
                    m_pixelRuns[y].m_xStart = xBeg;
                    m_pixelRuns[y].m_xEnd = xEnd;
                }
                ysB += sfCart2YIntv;
            }
            // Every path of both public methods returns true.
            return true;
        }

        /// <summary>
        /// initialize sector transform lut
        /// </summary>
        /// <param name="numberOfSamples">num of samples</param>
        /// <param name="numberOfVectors">num of vectors</param>
        /// <param name="vectorIncrement">vector increment</param>
        /// <param name="screenGridSize">screen grid size</param>
        /// <param name="tiltWidthVectorAngles">angle vector</param>
        /// <param name="vectorAngles">vector angles</param>
        /// <param name="rIntervalStart">rInterval start</param>
        /// <param name="rIntervalEnd">rInterval end</param>
        /// <param name="origoZ">Z distance to origo</param>
        /// <param name="origo"> probe face origo in xy plane</param>
        /// <param name="xDir">x0->x1 direction</param>
        /// <param name="yDir">y0->y0 direction</param>
        /// <param name="maxValues">probe parameter max values</param>
        /// <param name="Tview">is t view</param>
        /// <param name="ROCX">RoC*cos(steerAngle)</param>
        /// <param name="pixelPoints">8 points in pixel space for clipping volume</param>
        /// <returns></returns>
        public bool InitializeSectorTransformLut(int numberOfSamples, int numberOfVectors, int vectorIncrement,
            IVector3D screenGridSize, double[] tiltWidthVectorAngles, IList<double> vectorAngles, double rIntervalStart,
            double rIntervalEnd, double origoZ, DVector3D origo, DVector3D xDir, DVector3D yDir,
            DVector3D maxValues, bool Tview, double ROCX, IList<double> pixelPoints)
        {
            // This must run first, because InitVectorTable reads the trigonometric tables that
            // Initialize refills.
            Initialize(numberOfVectors, numberOfSamples, vectorIncrement, screenGridSize);
            // *** compute transform lut ***
            float beamSpaceBeamStart = (float)(tiltWidthVectorAngles[0] - (tiltWidthVectorAngles[1]/2.0));
            // The beam edges are the centre angle tiltWidthVectorAngles[0] plus or minus half the
            // width tiltWidthVectorAngles[1], in radians.
            float beamSpaceBeamEnd = (float)(tiltWidthVectorAngles[0] + (tiltWidthVectorAngles[1]/2.0));
            float rInterval = (float)((rIntervalEnd - rIntervalStart)/(float)(numberOfSamples - 1));
            float invRInterval = 1/rInterval;
            float xInterval = (float)maxValues.X/(screenGridSize.X - 1);
            float yInterval = (float)maxValues.Y/(screenGridSize.Y - 1);

            DVector3D dVectorX = norm2DPoint(xDir);
            DVector3D dVectorY = norm2DPoint(yDir);

            float x00 = (float)origo.X;
            float y00 = (float)origo.Y;

            float sfCart2XIntv = (float)(xInterval*dVectorX.X);
            float sfCart2YIntv = (float)(yInterval*dVectorY.Y);

            DVector3D pp1 = new DVector3D(pixelPoints[0], pixelPoints[1]);
            DVector3D pp2 = new DVector3D(pixelPoints[2], pixelPoints[3]);
            DVector3D pp3 = new DVector3D(pixelPoints[4], pixelPoints[5]);
            DVector3D pp4 = new DVector3D(pixelPoints[6], pixelPoints[7]);
            // Narrow sectors use the tangent-grid tables, since 1.308 rad has a tangent of about
            // 3.7, inside the -4..4 range of m_atanTable. Wider sectors switch to the diangle
            // tables, which cover every direction.
            if (beamSpaceBeamEnd < 1.308 && beamSpaceBeamStart > -1.308)
            {
                // The tables are built only while the flag is clear, so they keep the inputs of
                // the call that built them until InvalidateTable runs.
                if (!m_vectorTablesInit)
                {
                        
                    // The tables are sized to the tangent grid before InitVectorTable writes into
                    // them.
                    m_vectorTable = new Vector<int>(API.SCD_ANGLE_GRID);
                    m_rTable = new Vector<int>(API.SCD_ANGLE_GRID);
                    InitVectorTable(vectorAngles, beamSpaceBeamStart, beamSpaceBeamEnd, invRInterval);
                    m_vectorTablesInit = true;
                }
                int vectorCount = vectorAngles.Count;
                int v = 0;
                // Finds the fractional vector index of the beam's start edge. xx below subtracts
                // it, because the table entries hold positions counted from vectorAngles[0].
                while (v < vectorCount - 1 && beamSpaceBeamStart > vectorAngles[v + 1])
                {
                    v++;
                }
                float vectorpStart = (float)(v + (beamSpaceBeamStart - vectorAngles[v])/(vectorAngles[v + 1] - vectorAngles[v]));
                int xBeg = 0;
                int xEnd = screenGridSize.X-1;
                VIntPtr wAddr = new VIntPtr(m_weightAddrLutBuffer.Start);
                for (int ys = 0; ys < screenGridSize.Y; ys++)
                {
                    // Two edges of the clipping outline, pp1–pp2 and pp3–pp4, give this row's
                    // visible columns. The swap lets either edge lie on the left.
                    xBeg = (int) intersectX(pp1, pp2, ys);
                    xEnd = (int) intersectX(pp3, pp4, ys);
                    if (xBeg > xEnd)
                        {Swap(ref xBeg, ref xEnd);}
                    // clip the scan line to the screen
                    xBeg = Math.Max(0, xBeg);
                    xEnd = Math.Min(screenGridSize.X-1, xEnd);
                    int yt = ys*screenGridSize.X;
                    for (int xs = xBeg; xs <= xEnd; xs++)
                    {
                        float x0 = x00 + sfCart2XIntv*xs;
                        float y0 = y00 + sfCart2YIntv*ys;
                        // Indexes the tangent grid: x0 / y0 from -4 to 4 maps to 0..16383. For
                        // example, x0 = 0 gives 8191. The clamp pins steeper directions to the
                        // ends.
                        int an = (int) (((x0/y0 + 4.0)*16383.0)/8.0);
                        an = Math.Min(Math.Max(0, an), (16383));
                        // A negative value means the pixel lies before the beam's start edge, so
                        // it is marked outside without computing a sample.
                        int xx = (int) (m_vectorTable[an] - vectorpStart*16);
                        if (xx < 0)
                        {
                            wAddr[yt+xs] = 0;
                            continue;
                        }
                        // Gives the radial sample position in 1/16 units: y0 times the radius
                        // factor is the distance from the origin, which is rounded and then
                        // reduced by the start distance in the same units.
                        int xInt = (int) ((y0*m_rTable[an]) + 0.5) - (int) (16*rIntervalStart*invRInterval);
                                //*(m_rTable + j) is increment for each radius in 1/16 sample unit
                        if (Tview)
                        {
                            // In Tview the fixed start is replaced by rIntervalStart - origoZ *
                            // (secant - 1). This equals rIntervalStart at angle 0 and changes with
                            // the pixel's angle.
                            double _delta = 16*(rIntervalStart - origoZ*(m_invCosTable[an] - 1))
                                            *invRInterval;
                            // With a negative ROCX, the start becomes rIntervalStart - ((origoZ -
                            // za) * secant - origoZ), using the za that TransformToVectorParams
                            // finds for this angle. Only za is read.
                            if (ROCX < 0)
                            {
                                double alpha = m_atanTable[an];
                                double xa, za, alphap;
                                TransformToVectorParams(0.0, origoZ, alpha, 0.0, ROCX, out xa, out za, out alphap);
                                _delta = 16*(rIntervalStart - ((origoZ - za)*m_invCosTable[an] - origoZ))
                                         *invRInterval;
                            }
                            double xint2 = (y0*m_rTable[an]) - _delta;
                            //slightly adjust integral sample value to avoid artifacts at edges of pieces
                            if (xint2 > 0.0)
                                {xint2 += 0.5;}
                            else if (xint2 < 0.0)
                                {xint2 -= 0.5;}
                            // The cast truncates toward zero, so with the ±0.5 above it rounds to
                            // nearest on both sides: 2.7 gives 3 and -2.7 gives -3.
                            xInt = (int) xint2;
                        }
                        computeLut(wAddr+yt, xs, xInt, xx, (numberOfSamples-1)*16, (numberOfVectors-1)*16, vectorIncrement);
                    }
                    // The stored run is the clipped span. Pixels inside it may still hold 0 where
                    // xx was negative or computeLut found them out of range.
                    m_pixelRuns[ys].m_xStart = xBeg;
                    m_pixelRuns[ys].m_xEnd = xEnd;
                }
            }
            else
            {
                if (!m_vectorTablesInit)
                {
                    m_vectorTable = new Vector<int>(API.SCD_ANGLE_GRID2);
                    m_rTable = new Vector<int>(API.SCD_ANGLE_GRID2);
                    InitVectorTable2(vectorAngles, beamSpaceBeamStart, beamSpaceBeamEnd, invRInterval);
                    m_vectorTablesInit = true;
                }
                int vectorCount = vectorAngles.Count;
                int v = 0;
                while (v < vectorCount - 1 && beamSpaceBeamStart > vectorAngles[v + 1])
                {
                    v++;
                }
                float vectorpStart = (float)(v + (beamSpaceBeamStart - vectorAngles[v])/
                                             (vectorAngles[v + 1] - vectorAngles[v]));
                // This branch has no outline clipping, so every row visits and records the full
                // width 0..X-1.
                int xBeg = 0;
                int xEnd = screenGridSize.X-1;
                VIntPtr wAddr = new VIntPtr(m_weightAddrLutBuffer.Start);
                for (int ys = 0; ys < screenGridSize.Y; ys++)
                {
                    int yt = ys*screenGridSize.X;
                    for (int xs = xBeg; xs <= xEnd; xs++)
                    {
                        float x0 = x00 + sfCart2XIntv*xs;
                        float y0 = y00 + sfCart2YIntv*ys;
                        // diangle is called with (y0, x0) to match how m_atanTable2 was laid out.
                        // The shift by 2 matches the table's start at 2, and the shifted value on
                        // 0..4 scales to 0..65535.
                        double tmp = diangle(y0, x0);
                        tmp = (tmp > 2) ? tmp - 2 : tmp + 2;
                        // Example: x0 = 0 and y0 > 0 give a diangle value of 0, shifted to 2,
                        // which yields index 32767. That is mid-table, where angles near 0 were
                        // stored.
                        int index = (int) (tmp*65535/4);
                        index = Math.Min(Math.Max(0, index), (65535));
                        int xx = (int)(m_vectorTable[index] - vectorpStart * 16);
                        if (xx < 0)
                        {
                            wAddr[yt+xs] =0;
                            continue;
                        }
                        // The plain radius comes straight from sqrt(x0² + y0²) instead of y0 times
                        // the radius factor used in the narrow branch.
                        int xInt = (int)(Math.Sqrt(y0*y0 + x0*x0)*invRInterval*16.0 + 0.5) - (int)(16*rIntervalStart*invRInterval);
                        if (Tview)
                        {

                            // Applies the same Tview start adjustment as the narrow branch, read
                            // from the diangle tables at the same index.
                            double _delta = 16*(rIntervalStart - origoZ*(m_invCosTable2[index] - 1))*invRInterval;
                            if (ROCX < 0)
                            {

                                double alpha = m_atanTable2[index];
                                double xa, za, alphap;
                                TransformToVectorParams(0.0, origoZ, alpha, 0.0, ROCX, out xa, out za, out alphap);
                                _delta = 16*(rIntervalStart - ((origoZ - za)*m_invCosTable2[index] - origoZ))*invRInterval;
                            }
                            double xint2 = y0*m_rTable[index]-_delta;
                            if (xint2 > 0.0)
                                {xint2 += 0.5;}	//slightly adjust integral sample value to avoid artifacts at edges of pieces
                            else if (xint2 < 0.0)
                                {xint2 -= 0.5;}
                            xInt = (int) xint2;
                        }
                        computeLut(wAddr+yt, xs, xInt, xx, (numberOfSamples-1)*16, (numberOfVectors-1)*16, vectorIncrement);
                    }
                    m_pixelRuns[ys].m_xStart = xBeg;
                    m_pixelRuns[ys].m_xEnd = xEnd;
                }
            }
            return true;

        }

        private static void Swap(ref int x, ref int y)
        {
            int t = x;
            x = y;
            y = t;
        }


        /// <summary>
        /// Converts a beam-space point in place, with the sample step in pixel.X and the angle step
        /// in pixel.Y, into screen pixel coordinates. The angle a gives a lateral position of
        /// sin(a) * r and a depth of cos(a) * r, which are offset by the first column's position
        /// and divided by the signed pixel steps. For example, a = 0 and r = 10 give lateral 0 and
        /// depth 10.
        /// </summary>
        private static void BeamSpaceSampleToScreenPixel(float firstColvectorSpX, float firstColvectorSpY,
            float xStepxDirNx, float yStepyDirNy, float rStart, float dr, float aStart, float da, ref DVector3D pixel)
        {
            float r = (float)(pixel.X * dr + rStart);
            float a = (float)(pixel.Y * da + aStart);
            float sinA = (float)Math.Sin(a);
            float cosA = (float)Math.Cos(a);
            float x = (sinA) * r;
            float y = (cosA) * r;
            pixel.X = (x - firstColvectorSpX) / xStepxDirNx;
            pixel.Y = (y - firstColvectorSpY) / yStepyDirNy;
        }

        /// <summary>
        /// Returns the unit vector of the x and y parts. A zero vector comes back as zero instead
        /// of dividing by zero, and Z is not copied.
        /// </summary>
        private static DVector3D norm2DPoint(DVector3D p)
        {
            DVector3D normp;
            normp = new DVector3D();
            double norm = Math.Sqrt(p.X * p.X + p.Y * p.Y);
            if (norm == 0.0)
                norm = 1.0;
            normp.X = p.X / norm;
            normp.Y = p.Y / norm;
            return (normp);
        }

        /// <summary>
        /// Returns the x where the line through the two points reaches height y, by linear
        /// interpolation; (0, 0) to (10, 20) at y = 5 gives 2.5. Nearly horizontal segments return
        /// endPoint.X instead.
        /// </summary>
        private static float intersectX(DVector3D startPoint, DVector3D endPoint, float y)
        {
            // y must have value that can intersect the segment
            float dx = (float)(endPoint.X - startPoint.X);
            float dy = (float)(endPoint.Y - startPoint.Y);
            if (Math.Abs(dy) <= 1.0E-3f)
            {
                //in some cases the dy value got too small 
                //(real small something like 1.0E-5!), so the below calculation overflowed and 
                //returned garbage for the X.   Ignore really small values and return starting value for X
                return ((float)endPoint.X);
            }

            float rInterval = (float)((y - startPoint.Y) / dy);
            return (float)(startPoint.X + rInterval * dx);
        }



    }

}
