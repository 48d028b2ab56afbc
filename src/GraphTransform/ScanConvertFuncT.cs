/*
 * Renders rows of a 32-bit pixel image from sampled vector data by way of precomputed per-pixel
 * weight-address tables, and also draws time-motion images column by column. The public image
 * functions clamp a rectangle to the screen grid and walk its rows, top-down or bottom-up. For
 * each row they trim the pixel run taken from a run table and hand the span to line functions.
 * Those either colour one stream through a colour table or blend a second stream over the first.
 * Blending mixes two colours with a weight out of 64, taken from an arbitration table for flow or
 * fixed for the PPI overlay. Flow values are two packed bytes interpolated from four neighbours
 * with 4-bit weights.
 */
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.MathLib;
using Alsaren.ProcessUnits.DisplayLib;

namespace Alsaren.GraphTransform
{
    /// <summary>
    /// All members are static and keep nothing between calls; the only state they write besides the
    /// destination is m_signedPDI on the info object, set per row by Create2DMixModeImageT and read
    /// by the overlap line code.
    /// </summary>
    internal class ScanConvertFuncT
    {
        /// <summary>
        /// Blends two packed values byte by byte with weights that should sum to 16, dividing each
        /// blended byte by 16. The high byte is always blended as unsigned; the low byte is blended
        /// as signed only when the two low bytes straddle zero.
        /// </summary>
        private static unsafe ushort InterpForSignedMode(ushort a, ushort b, uint w1, uint w2)
        {
            // Bit 7 of the low byte is its sign bit; when both low bytes have the same sign the
            // plain unsigned blend gives the same result as a signed one.
            if ((a & 128) == (b & 128))
            {
                return (ushort)(((a & 255) * w1 + (b & 255) * w2) / 16 + ((a >> 8) * w1 + (b >> 8) * w2 >> 4 << 8));
            }
            // The low bytes are widened to char, so the subtraction below yields a non-negative
            // pair of 0..255 values and an int difference.
            var lowA = (char)(a & 255);
            var lowB = (char)(b & 255);
            byte low;
            // Differing sign bits with a distance under 128, for example 0x7F and 0x81, are
            // neighbours across the 127/128 boundary and are blended as unsigned: weights 8 and 8
            // give (8*127+8*129)/16 = 128.
            if (System.Math.Abs(lowA - lowB) < 128)
            {
                low = (byte)((w1 * lowA + w2 * lowB) / 16u);
            }
            else
            {
                // A distance of 128 or more means the two values sit on either side of zero, so
                // they are blended as signed bytes.
                low = (byte)((w1 * (sbyte)lowA + w2 * (sbyte)lowB) / 16u);
            }
            // The high-byte term sums both weighted high bytes, shifts right by 4 and back up by
            // 8, so it lands in bits 8..15 with the low byte added below it.
            return (ushort)(low + ((a >> 8) * w1 + (b >> 8) * w2 >> 4 << 8));
        }

        /// <summary>
        /// Blends both bytes of two packed values as unsigned with weights summing to 16. Example:
        /// 0x1020 and 0x3040 with weights 8 and 8 give low (32+64)/2 = 0x30 and high (16+48)/2 =
        /// 0x20, so 0x2030.
        /// </summary>
        private static unsafe ushort InterpForUnsignedMode(ushort a, ushort b, uint w1, uint w2)
        {
            return (ushort)(((a & 255) * w1 + (b & 255) * w2 >> 4) + ((a >> 8) * w1 + (b >> 8) * w2 >> 4 << 8));
        }

        /// <summary>
        /// Clamps the requested rectangle to the screen grid: start coordinates below zero become
        /// zero, end coordinates above the grid size become the grid size. Nothing is checked for
        /// start greater than end, so callers' loops simply run zero times in that case.
        /// </summary>
        private static unsafe void LimitSLN(CScanConvertInfoBase pInfo, IntRect rect, out int startX, out int endX, out int startY, out int endY)
        {
            startY = rect.Top;
            endY = rect.Bottom;
            startX = rect.Left;
            endX = rect.Right;
            if (startX < 0)
            {
                startX = 0;
            }
            if (startY < 0)
            {
                startY = 0;
            }
            // endX may end up equal to m_screenGridSizeX; the row loops treat endY as exclusive,
            // while the line functions treat their end column as inclusive.
            if (endX > pInfo.m_screenGridSizeX)
            {
                endX = pInfo.m_screenGridSizeX;
            }
            if (endY > pInfo.m_screenGridSizeY)
            {
                endY = pInfo.m_screenGridSizeY;
            }
        }

        /// <summary>
        /// Fills pixels startX through endX inclusive of one output row with colours for a single
        /// data stream. Each pixel's entry in alut is a weight address that the policy resolves
        /// into an interpolated sample, which then indexes colorTable.
        /// </summary>
        private static unsafe void Create2DBModeLineT(IPolicy SC_Policy, CScanConvertInfoBase pInfo, nint stream, IValueAccessor<uint> colorTable, int startX, int endX, uint* alut, uint* outputLine, uint backgroundColor = 0u)
        {
            uint* lineStart = outputLine + startX;
            uint* lineEnd = outputLine + endX;
            // alut points at the start of the row's weight table, so it is advanced by startX to
            // stay aligned with the first pixel written.
            alut += startX;
            byte* source = (byte*)stream;
            int vectorIncrement = pInfo.m_vectorIncrement;
            int noBeams = pInfo.m_noBeams;
            uint* pixel;
            for (pixel = lineStart; pixel <= lineEnd; pixel++)
            {
                uint weightAddr = *alut++;
                // A zero weight address marks a pixel with no data behind it, which gets the
                // background colour without calling the policy.
                if (weightAddr == 0)
                {
                    *pixel = backgroundColor;
                    continue;
                }
                // The policy receives the raw byte stream, the weight address and the stream
                // geometry; its result is used directly as the colour-table index, so it must stay
                // within the table.
                long index = SC_Policy.Interpolation(source, weightAddr, vectorIncrement, noBeams);
                *pixel = colorTable[(int)index];
            }
        }

        /// <summary>
        /// Same walk as Create2DBModeLineT but stores the interpolated value itself instead of a
        /// colour, with zero where the weight address is zero; the caller later maps these values
        /// through its own tables.
        /// </summary>
        private static unsafe void Create2DBModeLineOnlyT(IPolicy SC_Policy, CScanConvertInfoBase pInfo, nint stream, int startX, int endX, uint* alut, uint* outputLine)
        {
            uint* lineStart = outputLine + startX;
            uint* lineEnd = outputLine + endX;
            alut += startX;
            byte* source = (byte*)stream;
            int vectorIncrement = pInfo.m_vectorIncrement;
            int noBeams = pInfo.m_noBeams;
            uint* pixel;
            for (pixel = lineStart; pixel <= lineEnd; pixel++)
            {
                uint weightAddr = *alut++;
                if (weightAddr == 0)
                {
                    *pixel = 0u;
                    continue;
                }
                long value = SC_Policy.Interpolation(source, weightAddr, vectorIncrement, noBeams);
                *pixel = (uint)value;
            }
        }

        /// <summary>
        /// Raw-value line like Create2DBModeLineOnlyT, but it reads the second geometry
        /// (m_vectorIncrement2, m_noBeams2) of a PPI info object, so the weight table passed in
        /// must belong to that second stream.
        /// </summary>
        private static unsafe void CreatePPIModeLineOnlyT(IPolicy SC_Policy, CPPI2DScanConvertInfo pInfo, nint stream, int startX, int endX, uint* alut, uint* outputLine)
        {
            uint* lineStart = outputLine + startX;
            uint* lineEnd = outputLine + endX;
            alut += startX;
            byte* source = (byte*)stream;
            int vectorIncrement = pInfo.m_vectorIncrement2;
            int noBeams = pInfo.m_noBeams2;
            uint* pixel;
            for (pixel = lineStart; pixel <= lineEnd; pixel++)
            {
                uint weightAddr = *alut++;
                if (weightAddr == 0)
                {
                    *pixel = 0u;
                    continue;
                }
                long value = SC_Policy.Interpolation(source, weightAddr, vectorIncrement, noBeams);
                *pixel = (uint)value;
            }
        }

        /// <summary>
        /// Produces two raw-value lines at once from a main stream and an arbitration stream that
        /// share the same geometry and the same weight addresses, so each output pixel pairs a
        /// value with its arbitration counterpart.
        /// </summary>
        private static unsafe void Create2DBModeLineOnlyT(IPolicy SC_Policy, CScanConvertInfoBase pInfo, nint stream, nint streamArb, int startX, int endX, uint* alut, uint* outputLine, uint* outputLineArb)
        {
            uint* lineStart = outputLine + startX;
            uint* lineEnd = outputLine + endX;
            uint* lineStartArb = outputLineArb + startX;
            uint* lineEndArb = outputLineArb + endX;
            alut += startX;
            byte* source = (byte*)stream;
            byte* sourceArb = (byte*)streamArb;
            int vectorIncrement = pInfo.m_vectorIncrement;
            int noBeams = pInfo.m_noBeams;
            uint* pixel;
            uint* pixelArb;
            // Both output pointers advance in lockstep, so the two lines stay index-aligned for
            // the blend that consumes them.
            for (pixel = lineStart, pixelArb = lineStartArb; pixel <= lineEnd && pixelArb <= lineEndArb; pixel++, pixelArb++)
            {
                uint weightAddr = *alut++;
                if (weightAddr == 0)
                {
                    *pixel = 0u;
                    *pixelArb = 0u;
                    continue;
                }
                long value = SC_Policy.Interpolation(source, weightAddr, vectorIncrement, noBeams);
                // The arbitration stream is sampled with the same weight address, so both values
                // come from the same point in the data.
                long valueArb = SC_Policy.Interpolation(sourceArb, weightAddr, vectorIncrement, noBeams);
                *pixel = (uint)value;
                *pixelArb = (uint)valueArb;
            }
        }

        /// <summary>
        /// Public entry for a single-stream image with colouring. With a colour table, every row in
        /// the clamped rectangle is coloured through Create2DBModeLineT; without one, raw
        /// interpolated values are written instead.
        /// </summary>
        public static unsafe void Create2DOnlyModeImageT(IPolicy policy, CSingle2DScanConvertInfo pInfo, nint stream, IValueAccessor<uint> colorTable, uint pitch, NativeArray destination, IntRect rect, uint backgroundColor = 0u)
        {
            uint* image = (uint*)destination.Start;
            // A null colour table selects the private overload, which stores raw values and leaves
            // rejected rows untouched.
            if (colorTable == null)
            {
                Create2DOnlyModeImageT(policy, pInfo, stream, pitch, image, rect);
                return;
            }
            // pitch counts pixels per row, so each row is pitch*4 bytes; lastRow is the address of
            // the bottom row used when the image is stored upside down.
            uint* lastRow = (uint*)((byte*)image + (pInfo.m_screenGridSizeY - 1) * pitch * 4L);
            LimitSLN(pInfo, rect, out var startX, out var endX, out var startY, out var endY);
            for (int i = startY; i < endY; i++)
            {
                uint* row;
                if (pInfo.m_upSidedown)
                {
                    // Upside-down storage maps grid row i to the i-th row counting up from the
                    // bottom, so grid row 0 is drawn at the bottom of the buffer.
                    row = (uint*)((byte*)lastRow - i * pitch * 4L);
                }
                else
                {
                    row = (uint*)((byte*)image + i * pitch * 4L);
                }
                // The run table gives, per grid row, the first and last column that carries data;
                // columns outside it are left as they are.
                int xStart = pInfo.m_pixelRunLut[i].m_xStart;
                int xEnd = pInfo.m_pixelRunLut[i].m_xEnd;
                // A row whose run lies wholly outside the clamped columns, or whose end passes the
                // grid width, is not scan-converted.
                if (xStart >= endX || xEnd <= startX || xEnd > pInfo.m_screenGridSizeX)
                {
                    *row = backgroundColor;
                    continue;
                }
                // The weight table holds m_screenGridSizeX entries per row; the line function
                // offsets this row pointer by the trimmed start column.
                uint* weightAddrs = (uint*)pInfo.m_weightAddrLut.Start + i * pInfo.m_screenGridSizeX;
                // The run is intersected with the clamped rectangle so only requested pixels are
                // written.
                if (startX > xStart)
                {
                    xStart = startX;
                }
                if (endX < xEnd)
                {
                    xEnd = endX;
                }
                Create2DBModeLineT(policy, pInfo, stream, colorTable, xStart, xEnd, weightAddrs, row, backgroundColor);
            }
        }

        /// <summary>
        /// Raw-value counterpart of the public image function: same row mapping, run trimming and
        /// skipping, but each pixel receives the policy's interpolated value rather than a colour.
        /// </summary>
        private static unsafe void Create2DOnlyModeImageT(IPolicy policy, CSingle2DScanConvertInfo pInfo, nint stream, uint pitch, uint* imageData, IntRect rect)
        {
            uint* lastRow = (uint*)((byte*)imageData + (pInfo.m_screenGridSizeY - 1) * pitch * 4L);
            LimitSLN(pInfo, rect, out var startX, out var endX, out var startY, out var endY);
            for (int i = startY; i < endY; i++)
            {
                uint* row;
                if (pInfo.m_upSidedown)
                {
                    row = (uint*)((byte*)lastRow - i * pitch * 4L);
                }
                else
                {
                    row = (uint*)((byte*)imageData + i * pitch * 4L);
                }
                int xStart = pInfo.m_pixelRunLut[i].m_xStart;
                int xEnd = pInfo.m_pixelRunLut[i].m_xEnd;
                if (xStart >= endX || xEnd <= startX || xEnd > pInfo.m_screenGridSizeX)
                {
                    continue;
                }
                uint* weightAddrs = (uint*)pInfo.m_weightAddrLut.Start + i * pInfo.m_screenGridSizeX;
                if (startX > xStart)
                {
                    xStart = startX;
                }
                if (endX < xEnd)
                {
                    xEnd = endX;
                }
                Create2DBModeLineOnlyT(policy, pInfo, stream, xStart, xEnd, weightAddrs, row);
            }
        }

        /// <summary>
        /// Mixes two colours channel by channel as (tissue*tissueRate + flow*flowRate + 32)
        /// &gt;&gt; 6; the rates are meant to sum to 64 and the +32 rounds to nearest. Example: red
        /// 200 and 100 with rates 48 and 16 give (9600+1600+32)&gt;&gt;6 = 175.
        /// </summary>
        private static unsafe uint CalcTransparentPixelValueT(uint tissuePixel, uint flowPixel, byte tissueRate, byte flowRate)
        {
            uint tissueRed = (tissuePixel >> 16) & 0xFFu;
            uint tissueGreen = (tissuePixel >> 8) & 0xFFu;
            uint tissueBlue = tissuePixel & 0xFFu;
            uint flowRed = (flowPixel >> 16) & 0xFFu;
            uint flowGreen = (flowPixel >> 8) & 0xFFu;
            uint flowBlue = flowPixel & 0xFFu;
            tissueRed = (tissueRed * tissueRate + flowRed * flowRate + 32) >> 6;
            tissueGreen = (tissueGreen * tissueRate + flowGreen * flowRate + 32) >> 6;
            tissueBlue = (tissueBlue * tissueRate + flowBlue * flowRate + 32) >> 6;
            // Only the red, green and blue bytes are rebuilt, so the top byte of the result is
            // always zero.
            return (tissueRed << 16) + (tissueGreen << 8) + tissueBlue;
        }

        /// <summary>
        /// Chooses the tissue weight for one pixel from a two-part arbitration table, then blends
        /// the tissue colour with the flow colour. The first 65536 bytes map a 16-bit flow value to
        /// a flow class byte; the part from offset 65536 is indexed by that class and the
        /// arbitration tissue byte.
        /// </summary>
        private static unsafe uint CalcTissueFlowPixelT(uint tissueVal, uint tissueValArb, ushort flowVal, byte* arbitrationTable, IValueAccessor<uint> flowColorTable, IValueAccessor<uint> tissueColorTable)
        {
            byte flowArb = arbitrationTable[flowVal];
            tissueValArb &= 0xFFu;
            tissueValArb <<= 8;
            // The index is 65536 + tissueArb*256 + flowArb; for example tissue byte 3 and flow
            // class 5 read offset 65536 + 768 + 5.
            byte tissueRate = (arbitrationTable + flowArb + tissueValArb)[65536];
            // The flow weight is the remainder of 64, so the two rates always add to 64 in
            // CalcTransparentPixelValueT.
            return CalcTransparentPixelValueT(tissueColorTable[(int)tissueVal], flowColorTable[flowVal], tissueRate, (byte)(64 - tissueRate));
        }

        /// <summary>
        /// Uses the same arithmetic as CalcTissueFlowPixelT; the mix-mode loop calls this one for
        /// both power-Doppler branches.
        /// </summary>
        private static unsafe uint CalcTissuePDIPixelT(uint tissueVal, uint tissueValArb, ushort flowVal, byte* arbitrationTable, IValueAccessor<uint> flowColorTable, IValueAccessor<uint> tissueColorTable)
        {
            byte flowArb = arbitrationTable[flowVal];
            tissueValArb &= 0xFFu;
            tissueValArb <<= 8;
            byte tissueRate = (arbitrationTable + flowArb + tissueValArb)[65536];
            return CalcTransparentPixelValueT(tissueColorTable[(int)tissueVal], flowColorTable[flowVal], tissueRate, (byte)(64 - tissueRate));
        }

        /// <summary>
        /// Renders the columns where tissue and flow runs overlap. First both tissue streams are
        /// scan-converted into scratch lines; then each pixel interpolates the flow stream
        /// bilinearly and blends it over the tissue colour, or falls back to tissue or background.
        /// </summary>
        private static unsafe void Create2DMixModeLineOverlapT(IPolicy policy, CFlow2DScanConvertInfo pInfo, nint stream1, nint streamArb, nint stream2, IValueAccessor<uint> colorTable1, IValueAccessor<uint> colorTable2, int startX2, int endX2, uint* alut1, uint* alut2, uint* outputLine, uint backgroundColor = 0u)
        {
            using NativeArray nativeArray = new NativeArray(96000L);
            uint* tissueLine = (uint*)nativeArray.Start;
            uint* tissueLineArb = (uint*)(nativeArray.Start + (int)(nativeArray.Length / 2));
            int vectorIncrement = pInfo.m_vectorIncrement2;
            uint* lineStart = outputLine + startX2;
            uint* lineEnd = outputLine + endX2;
            alut2 += startX2;
            // alut1 is passed unadvanced here because the line function adds startX2 itself; it is
            // advanced below only for the per-pixel loop.
            Create2DBModeLineOnlyT(policy, pInfo, stream1, streamArb, startX2, endX2, alut1, tissueLine, tissueLineArb);
            uint* pixel;
            uint* tissue = tissueLine + startX2;
            uint* tissueArb = tissueLineArb + startX2;
            byte* arbitrationTable = pInfo.m_arbitrationLut.Ptr;
            alut1 += startX2;
            ushort* flowStream = (ushort*)stream2;
            if (pInfo.m_signedMode)
            {
                for (pixel = lineStart; pixel <= lineEnd; pixel++)
                {
                    ushort flowValue;
                    ushort flowValueNext;
                    // The flow weight address packs a sample offset, in 16-bit units, above bit 8
                    // and two 4-bit weights in the low byte.
                    uint flowWeightAddr = *alut2++;
                    ushort* flowSample = flowStream + (flowWeightAddr >> 8);
                    uint tissueWeightAddr = *alut1++;
                    // The tissue weight address decides coverage: where tissue has no data the
                    // pixel is background even if flow data exists.
                    if (tissueWeightAddr == 0)
                    {
                        *pixel = backgroundColor;
                    }
                    else
                    {
                        flowWeightAddr &= 0xFF;
                        // A zero low byte means no flow weight, and the pixel shows the tissue
                        // colour alone.
                        if (flowWeightAddr == 0)
                        {
                            *pixel = colorTable1[(int)(*tissue)];
                        }
                        else
                        {
                            // The low nibble weights along the vector and the high nibble across
                            // vectors; for 0x3A, weightX is 10 and weightY is 3, so samples blend
                            // 6:10 and rows 13:3.
                            uint weightX = flowWeightAddr & 0xFu;
                            uint weightY = flowWeightAddr >> 4;
                            // Four neighbours are blended: two adjacent samples of one vector, the
                            // same two vectorIncrement samples later, then the two results.
                            flowValue = InterpForSignedMode(*flowSample, flowSample[1], 16 - weightX, weightX);
                            flowValueNext = InterpForSignedMode(flowSample[vectorIncrement], flowSample[vectorIncrement + 1], 16 - weightX, weightX);
                            flowValue = InterpForSignedMode(flowValue, flowValueNext, 16 - weightY, weightY);
                            *pixel = CalcTissueFlowPixelT(*tissue, *tissueArb, flowValue, arbitrationTable, colorTable2, colorTable1);
                            // With m_colorPure the blended colour is replaced by the interpolated
                            // low byte, the signed flow value, as a raw pixel.
                            if (pInfo.m_colorPure)
                            {
                                *pixel = (uint)(flowValue & 0xFF);
                            }
                        }
                    }
                    // Both scratch pointers advance on every path, including background, so they
                    // stay aligned with the output pixel.
                    tissue++;
                    tissueArb++;
                }
                return;
            }
            // Non-signed mode: the flow stream is power data, interpolated either with the signed
            // or the unsigned blend depending on m_signedPDI.
            for (pixel = lineStart; pixel <= lineEnd; pixel++)
            {
                ushort flowValue;
                ushort flowValueNext;
                uint flowWeightAddr = *alut2++;
                ushort* flowSample = flowStream + (flowWeightAddr >> 8);
                uint tissueWeightAddr = *alut1++;
                if (tissueWeightAddr == 0)
                {
                    *pixel = backgroundColor;
                }
                else
                {
                    flowWeightAddr &= 0xFF;
                    if (flowWeightAddr == 0)
                    {
                        *pixel = colorTable1[(int)(*tissue)];
                    }
                    else
                    {
                        uint weightX = flowWeightAddr & 0xFu;
                        uint weightY = flowWeightAddr >> 4;
                        // m_signedPDI is written by Create2DMixModeImageT for every row before
                        // this runs, so its value follows displayTypePrimary.
                        if (pInfo.m_signedPDI)
                        {
                            flowValue = InterpForSignedMode(*flowSample, flowSample[1], 16 - weightX, weightX);
                            flowValueNext = InterpForSignedMode(flowSample[vectorIncrement], flowSample[vectorIncrement + 1], 16 - weightX, weightX);
                            flowValue = InterpForSignedMode(flowValue, flowValueNext, 16 - weightY, weightY);
                            *pixel = CalcTissuePDIPixelT(*tissue, *tissueArb, flowValue, arbitrationTable, colorTable2, colorTable1);
                        }
                        else
                        {
                            flowValue = InterpForUnsignedMode(*flowSample, flowSample[1], 16 - weightX, weightX);
                            flowValueNext = InterpForUnsignedMode(flowSample[vectorIncrement], flowSample[vectorIncrement + 1], 16 - weightX, weightX);
                            flowValue = InterpForUnsignedMode(flowValue, flowValueNext, 16 - weightY, weightY);
                            *pixel = CalcTissuePDIPixelT(*tissue, *tissueArb, flowValue, arbitrationTable, colorTable2, colorTable1);
                            // In the unsigned branch m_colorPure writes the interpolated high byte
                            // instead of the low byte.
                            if (pInfo.m_colorPure)
                            {
                                *pixel = (uint)((flowValue >> 8) & 0xFF);
                            }
                        }
                    }
                }
                tissue++;
                tissueArb++;
            }
        }

        /// <summary>
        /// Splits a row into tissue-only parts and the overlapped part. Example: tissue columns
        /// 10..100 and flow columns 40..70 give tissue 10..40, tissue 70..100, then the overlap
        /// 40..70.
        /// </summary>
        private static unsafe void Create2DMixModeLineT(IPolicy policy, CFlow2DScanConvertInfo pInfo, nint stream1, nint streamArb, nint stream2, IValueAccessor<uint> colorTable1, IValueAccessor<uint> colorTable2, int startX1, int endX1, int startX2, int endX2, int displayTypePrimary, int displayTypeSecondary, uint* abslut1, uint* abslut2, uint* outputLine, uint backgroundColor = 0u)
        {
            // If the runs do not touch, the whole tissue run is drawn as plain colour and no flow
            // work is done.
            if (startX2 > endX1 || endX2 < startX1)
            {
                Create2DBModeLineT(policy, pInfo, stream1, colorTable1, startX1, endX1, abslut1, outputLine, backgroundColor);
                return;
            }
            if (startX1 < startX2)
            {
                Create2DBModeLineT(policy, pInfo, stream1, colorTable1, startX1, startX2, abslut1, outputLine, backgroundColor);
            }
            if (endX1 > endX2)
            {
                Create2DBModeLineT(policy, pInfo, stream1, colorTable1, endX2, endX1, abslut1, outputLine, backgroundColor);
            }
            // The overlap is drawn last because the tissue-only segments include the shared end
            // columns; drawing it afterwards lets the blended result overwrite them.
            Create2DMixModeLineOverlapT(policy, pInfo, stream1, streamArb, stream2, colorTable1, colorTable2, System.Math.Max(startX1, startX2), System.Math.Min(endX1, endX2), abslut1, abslut2, outputLine, backgroundColor);
        }

        /// <summary>
        /// Public entry for tissue-plus-flow images: rows are mapped and clamped as in the
        /// single-stream path, and both the tissue run and the flow run are trimmed to the
        /// rectangle before the row is split.
        /// </summary>
        public static unsafe void Create2DMixModeImageT(IPolicy policy, CFlow2DScanConvertInfo processingInfo, nint stream1, nint streamArb, nint stream2, IValueAccessor<uint> colorTable1, IValueAccessor<uint> colorTable2, uint pitch, NativeArray destination, IntRect rect, int displayTypePrimary, int displayTypeSecondary, uint backgroundColor = 0u)
        {
            uint* image = (uint*)destination.Start;
            uint* lastRow = (uint*)((byte*)image + (processingInfo.m_screenGridSizeY - 1) * pitch * 4L);
            LimitSLN(processingInfo, rect, out var startX, out var endX, out var startY, out var endY);
            for (int i = startY; i < endY; i++)
            {
                uint* row;
                if (processingInfo.m_upSidedown)
                {
                    row = (uint*)((byte*)lastRow - i * pitch * 4L);
                }
                else
                {
                    row = (uint*)((byte*)image + i * pitch * 4L);
                }
                int xStart = processingInfo.m_pixelRunLut[i].m_xStart;
                int xEnd = processingInfo.m_pixelRunLut[i].m_xEnd;
                // Rows are rejected by the tissue run only; the tissue end is also capped by
                // API.MAX_SCANLINE_LENGTH rather than the grid width.
                if (xStart >= endX || xEnd <= startX || xEnd > API.MAX_SCANLINE_LENGTH)
                {
                    continue;
                }
                int xStart2 = processingInfo.m_pixelRunLut2[i].m_xStart;
                int xEnd2 = processingInfo.m_pixelRunLut2[i].m_xEnd;
                // Each stream has its own weight table with the same row stride of
                // m_screenGridSizeX entries.
                uint* weightAddrs = (uint*)processingInfo.m_weightAddrLut.Start + i * processingInfo.m_screenGridSizeX;
                uint* weightAddrs2 = (uint*)processingInfo.m_weightAddrLut2.Start + i * processingInfo.m_screenGridSizeX;
                if (startX > xStart)
                {
                    xStart = startX;
                }
                if (endX < xEnd)
                {
                    xEnd = endX;
                }
                if (startX > xStart2)
                {
                    xStart2 = startX;
                }
                if (endX < xEnd2)
                {
                    xEnd2 = endX;
                }
                // This flag is stored on the shared info object, so it affects any later use of
                // that object as well as this row.
                processingInfo.m_signedPDI = displayTypePrimary == 5;
                Create2DMixModeLineT(policy, processingInfo, stream1, streamArb, stream2, colorTable1, colorTable2, xStart, xEnd, xStart2, xEnd2, displayTypePrimary, displayTypeSecondary, weightAddrs, weightAddrs2, row, backgroundColor);
            }
        }

        /// <summary>
        /// Renders the overlap of two PPI streams: each is scan-converted to raw values with its
        /// own geometry and weight table, then the two colours are blended with a fixed weight.
        /// </summary>
        private static unsafe void CreatePPI2DModeLineOverlapT(IPolicy policy, CPPI2DScanConvertInfo pInfo, nint stream1, nint stream2, IValueAccessor<uint> colorTable1, IValueAccessor<uint> colorTable2, int startX2, int endX2, uint* alut1, uint* alut2, uint* outputLine)
        {
            using NativeArray nativeArray = new NativeArray(96000L);
            uint* firstLine = (uint*)nativeArray.Start;
            uint* secondLine = (uint*)(nativeArray.Start + (int)(nativeArray.Length / 2));
            uint* lineStart = outputLine + startX2;
            uint* lineEnd = outputLine + endX2;
            Create2DBModeLineOnlyT(policy, pInfo, stream1, startX2, endX2, alut1, firstLine);
            uint* pixel;
            uint* first = firstLine + startX2;
            // The second line uses alut2 and the second geometry, so the two streams may differ in
            // beam count and stride.
            CreatePPIModeLineOnlyT(policy, pInfo, stream2, startX2, endX2, alut2, secondLine);
            uint* second = secondLine + startX2;
            // A weight of 21 of 64 for the first colour leaves 43 for the second; red 192 over red
            // 0 gives (192*21+32)>>6 = 63.
            byte rate = 21;
            for (pixel = lineStart; pixel <= lineEnd; pixel++)
            {
                *pixel = CalcTransparentPixelValueT(colorTable1[(int)(*first)], colorTable2[(int)(*second)], rate, (byte)(64 - rate));
                first++;
                second++;
            }
        }

        /// <summary>
        /// Same segment split as Create2DMixModeLineT, but the overlap uses the fixed PPI blend and
        /// the tissue-only parts use the default black background.
        /// </summary>
        private static unsafe void Create2DPPIModeLineT(IPolicy policy, CPPI2DScanConvertInfo pInfo, nint stream1, nint stream2, IValueAccessor<uint> colorTable1, IValueAccessor<uint> colorTable2, int startX1, int endX1, int startX2, int endX2, uint* abslut1, uint* abslut2, uint* outputLine)
        {
            if (startX2 > endX1 || endX2 < startX1)
            {
                Create2DBModeLineT(policy, pInfo, stream1, colorTable1, startX1, endX1, abslut1, outputLine);
                return;
            }
            if (startX1 < startX2)
            {
                Create2DBModeLineT(policy, pInfo, stream1, colorTable1, startX1, startX2, abslut1, outputLine);
            }
            if (endX1 > endX2)
            {
                Create2DBModeLineT(policy, pInfo, stream1, colorTable1, endX2, endX1, abslut1, outputLine);
            }
            CreatePPI2DModeLineOverlapT(policy, pInfo, stream1, stream2, colorTable1, colorTable2, System.Math.Max(startX1, startX2), System.Math.Min(endX1, endX2), abslut1, abslut2, outputLine);
        }

        /// <summary>
        /// Public entry for PPI overlay images, mirroring the mix-mode image loop without
        /// arbitration or signed-mode state.
        /// </summary>
        public static unsafe void Create2DPPIModeImageT(IPolicy policy, CPPI2DScanConvertInfo processingInfo, nint stream1, nint stream2, IValueAccessor<uint> colorTable1, IValueAccessor<uint> colorTable2, uint pitch, NativeArray destination, IntRect rect)
        {
            uint* image = (uint*)destination.Start;
            uint* lastRow = (uint*)((byte*)image + (processingInfo.m_screenGridSizeY - 1) * pitch * 4L);
            LimitSLN(processingInfo, rect, out var startX, out var endX, out var startY, out var endY);
            for (int i = startY; i < endY; i++)
            {
                uint* row;
                if (processingInfo.m_upSidedown)
                {
                    row = (uint*)((byte*)lastRow - i * pitch * 4L);
                }
                else
                {
                    row = (uint*)((byte*)image + i * pitch * 4L);
                }
                int xStart = processingInfo.m_pixelRunLut[i].m_xStart;
                int xEnd = processingInfo.m_pixelRunLut[i].m_xEnd;
                if (xStart >= endX || xEnd <= startX || xEnd > API.MAX_SCANLINE_LENGTH)
                {
                    continue;
                }
                int xStart2 = processingInfo.m_pixelRunLut2[i].m_xStart;
                int xEnd2 = processingInfo.m_pixelRunLut2[i].m_xEnd;
                uint* weightAddrs = (uint*)processingInfo.m_weightAddrLut.Start + i * processingInfo.m_screenGridSizeX;
                uint* weightAddrs2 = (uint*)processingInfo.m_weightAddrLut2.Start + i * processingInfo.m_screenGridSizeX;
                if (startX > xStart)
                {
                    xStart = startX;
                }
                if (endX < xEnd)
                {
                    xEnd = endX;
                }
                if (startX > xStart2)
                {
                    xStart2 = startX;
                }
                if (endX < xEnd2)
                {
                    xEnd2 = endX;
                }
                Create2DPPIModeLineT(policy, processingInfo, stream1, stream2, colorTable1, colorTable2, xStart, xEnd, xStart2, xEnd2, weightAddrs, weightAddrs2, row);
            }
        }

        /// <summary>
        /// Fills a destination of destinationWidth columns by destinationHeight rows with a
        /// time-motion display. Each column blends two adjacent vectors with a 256-step weight, and
        /// each row blends two adjacent samples at a fractional depth position.
        /// </summary>
        public static unsafe void CreateTimeMotionLineT(TransformParamTM stream, int destinationWidth, int destinationHeight, double depthStart, double depthEnd, double TSStart, double TSEnd, int noSamples, bool updown, IValueAccessor<uint> colorTable, int pitch, nint destination, int baseLineShift, bool interpolateInTime)
        {
            // An empty destination draws nothing.
            if (destinationHeight < 1 || destinationWidth < 1)
            {
                return;
            }
            // The step is the depth covered by one sample; a non-positive step, such as depthEnd
            // not above depthStart, draws nothing.
            double depthStep = (depthEnd - depthStart) / (noSamples - 1);
            if (depthStep <= 0.0)
            {
                return;
            }
            // The baseline shift is turned into a fraction of the height; it is negated when rows
            // are not flipped so the shift keeps the same screen direction.
            float baseLineOffset = (float)baseLineShift / destinationHeight;
            if (!updown)
            {
                baseLineOffset = -baseLineOffset;
            }
            // startPos is the first displayed depth, in samples from depthStart, scaled by
            // API.TIMEMOTION_TRANSFORM_GRID into fixed point.
            int startPos = (int)(API.TIMEMOTION_TRANSFORM_GRID * (TSStart - depthStart) / depthStep);
            // posStep spreads the displayed sample span, plus one sample, evenly over the rows in
            // the same fixed-point units.
            float posStep = (float)(API.TIMEMOTION_TRANSFORM_GRID * ((TSEnd - TSStart) / depthStep + 1.0) / destinationHeight);
            fixed (void* vectorTable = stream.vectorTable)
            {
                byte** vectors = (byte**)vectorTable;
                int[] vectorIndexTable = stream.vectorIndexTable;
                byte[] vectorOffsetTable = stream.vectorOffsetTable;
                int totalVectors = stream.TotalVectors;
                uint* image = (uint*)destination;
                for (int i = 0; i < destinationWidth; i++)
                {
                    // Vector indices past the end are clamped to the last vector, and the next
                    // vector then repeats it, so the right edge reuses the final vector.
                    int vectorIndex = vectorIndexTable[i];
                    if (vectorIndex >= totalVectors)
                    {
                        vectorIndex = totalVectors - 1;
                    }
                    int nextVectorIndex = vectorIndex + 1;
                    if (nextVectorIndex >= totalVectors)
                    {
                        nextVectorIndex = totalVectors - 1;
                    }
                    // The offset byte weights the next vector out of 256; offset 64 gives 192 for
                    // the current and 64 for the next vector.
                    uint weightCurrent = 256u - vectorOffsetTable[i];
                    uint weightNext = vectorOffsetTable[i];
                    for (int j = 0; j < destinationHeight; j++)
                    {
                        int rowIndex = j;
                        if (updown)
                        {
                            // With updown the first computed row is written to the bottom of the
                            // destination.
                            rowIndex = destinationHeight - rowIndex - 1;
                        }
                        uint* row = image + rowIndex * pitch;
                        float samplePos = (startPos + posStep * j) / API.TIMEMOTION_TRANSFORM_FLOAT_GRID;
                        // Adding noSamples keeps the position positive before the modulo, so the
                        // baseline shift wraps samples around instead of leaving the range.
                        samplePos += baseLineOffset * noSamples + noSamples;
                        int sampleIndex = (int)samplePos % noSamples;
                        // fraction is the part of the position between two samples, in grid units;
                        // fractionRest is its complement so the two weights sum to the grid.
                        uint fraction = (uint)(API.TIMEMOTION_TRANSFORM_FLOAT_GRID * (samplePos - (int)samplePos));
                        uint fractionRest = API.TIMEMOTION_TRANSFORM_GRID - fraction;
                        byte* sample = vectors[vectorIndex] + sampleIndex;
                        byte* nextVectorSample = vectors[nextVectorIndex] + sampleIndex;
                        byte* sampleBelow = sample + 1;
                        byte* nextVectorSampleBelow = nextVectorSample + 1;
                        // On the last sample the sample below wraps to sample 0, matching the
                        // circular wrap of the position.
                        if (sampleIndex == noSamples - 1)
                        {
                            sampleBelow = sample - sampleIndex;
                            nextVectorSampleBelow = nextVectorSample - sampleIndex;
                        }
                        // Blending the two vectors first and then the two depths gives a bilinear
                        // value; each step shifts right by API.TMSC_SHIFT to undo its weight
                        // scale.
                        uint value = (*sample * weightCurrent + *nextVectorSample * weightNext) >> API.TMSC_SHIFT;
                        uint valueBelow = (*sampleBelow * weightCurrent + *nextVectorSampleBelow * weightNext) >> API.TMSC_SHIFT;
                        value = value * fractionRest + valueBelow * fraction >> API.TMSC_SHIFT;
                        // The index is capped at 255 so it stays inside a 256-entry colour table.
                        int index = (int)System.Math.Min(System.Math.Max(0u, value), 255u);
                        row[i] = colorTable[index];
                    }
                }
            }
        }

        /// <summary>
        /// Time-motion display with tissue bytes from stream1 and 16-bit flow values from stream2,
        /// each with its own depth range and sample count. Tissue is interpolated as in
        /// CreateTimeMotionLineT, flow with the signed two-byte blend, and the two are mixed
        /// through the arbitration table.
        /// </summary>
        public static unsafe void CreateTimeMotionMixLineT(TransformParamTM stream1, TransformParamTM stream2, int destinationWidth, int destinationHeight, double depthStart, double depthEnd, double depthStart2, double depthEnd2, double TSStart, double TSEnd, int noSamples, int noSamples2, bool updown, int displayTypePrimary, int displayTypeSecondary, BytePtr arbLut, IValueAccessor<uint> colorTable1, IValueAccessor<uint> colorTable2, uint pitch, nint destination)
        {
            if (destinationHeight < 1 || destinationWidth < 1)
            {
                return;
            }
            double depthStep = (depthEnd - depthStart) / (noSamples - 1);
            if (depthStep <= 0.0)
            {
                return;
            }
            // The flow stream needs its own positive depth step because its positions are computed
            // from its own depth range.
            double depthStep2 = (depthEnd2 - depthStart2) / (noSamples2 - 1);
            if (depthStep2 <= 0.0)
            {
                return;
            }
            int startPos = (int)(API.TIMEMOTION_TRANSFORM_GRID * (TSStart - depthStart) / depthStep);
            // The height is divided by destinationHeight - 1 so the last row lands on TSEnd. A
            // height of 1 divides by 1, so its only row shows TSStart.
            float posStep = (float)(API.TIMEMOTION_TRANSFORM_GRID * ((TSEnd - TSStart) / depthStep + 1.0) / System.Math.Max(destinationHeight - 1, 1));
            int startPos2 = (int)(API.TIMEMOTION_TRANSFORM_GRID * (TSStart - depthStart2) / depthStep2);
            // Flow rows use the same display span TSStart..TSEnd, expressed in the flow stream's
            // sample steps.
            float posStep2 = (float)(API.TIMEMOTION_TRANSFORM_GRID * ((TSEnd - TSStart) / depthStep2 + 1.0) / System.Math.Max(destinationHeight - 1, 1));
            uint* image = (uint*)destination;
            fixed (void* vectorTable = stream1.vectorTable, vectorTable2 = stream2.vectorTable)
            {
                byte** vectors = (byte**)vectorTable;
                ushort** vectors2 = (ushort**)vectorTable2;
                int[] vectorIndexTable = stream1.vectorIndexTable;
                int[] vectorIndexTable2 = stream2.vectorIndexTable;
                byte[] vectorOffsetTable = stream1.vectorOffsetTable;
                byte[] vectorOffsetTable2 = stream2.vectorOffsetTable;
                int totalVectors = stream1.TotalVectors;
                int totalVectors2 = stream2.TotalVectors;
                for (int i = 0; i < destinationWidth; i++)
                {
                    int vectorIndex = vectorIndexTable[i];
                    int vectorIndex2 = vectorIndexTable2[i];
                    if (vectorIndex >= totalVectors)
                    {
                        vectorIndex = totalVectors - 1;
                    }
                    int nextVectorIndex = vectorIndex + 1;
                    if (nextVectorIndex >= totalVectors)
                    {
                        nextVectorIndex = totalVectors - 1;
                    }
                    if (vectorIndex2 >= totalVectors2)
                    {
                        vectorIndex2 = totalVectors2 - 1;
                    }
                    int nextVectorIndex2 = vectorIndex2 + 1;
                    if (nextVectorIndex2 >= totalVectors2)
                    {
                        nextVectorIndex2 = totalVectors2 - 1;
                    }
                    uint weightCurrent = 256u - vectorOffsetTable[i];
                    uint weightNext = vectorOffsetTable[i];
                    // Flow column weights are reduced to the coarser flow grid by
                    // API.FLOW_TMSC_SHIFT, and the next-vector weight is their complement in that
                    // grid.
                    uint weightCurrent2 = (256u - vectorOffsetTable2[i]) >> API.FLOW_TMSC_SHIFT;
                    uint weightNext2 = API.FLOW_TIMEMOTION_TRANSFORM_GRID - weightCurrent2;
                    for (int j = 0; j < destinationHeight; j++)
                    {
                        int rowIndex = j;
                        if (updown)
                        {
                            rowIndex = destinationHeight - rowIndex - 1;
                        }
                        // Here pitch is counted in pixels and converted to bytes, so rows are
                        // pitch*4 bytes apart.
                        uint* row = (uint*)((byte*)image + rowIndex * pitch * 4L);
                        float samplePos = (startPos + posStep * j) / API.TIMEMOTION_TRANSFORM_FLOAT_GRID;
                        float samplePos2 = (startPos2 + posStep2 * j) / API.TIMEMOTION_TRANSFORM_FLOAT_GRID;
                        // Rows whose tissue position falls before the first sample or at or past
                        // the last are skipped and keep their previous content; no wrap is applied
                        // in this mode.
                        if (samplePos < 0f || samplePos >= noSamples - 1)
                        {
                            continue;
                        }
                        uint fraction = (uint)(API.TIMEMOTION_TRANSFORM_FLOAT_GRID * (samplePos - (int)samplePos));
                        uint fractionRest = API.TIMEMOTION_TRANSFORM_GRID - fraction;
                        uint fraction2 = (uint)(API.FLOW_TIMEMOTION_TRANSFORM_GRID * (samplePos2 - (int)samplePos2));
                        uint fractionRest2 = API.FLOW_TIMEMOTION_TRANSFORM_GRID - fraction2;
                        byte* sample = vectors[vectorIndex] + (int)samplePos;
                        byte* nextVectorSample = vectors[nextVectorIndex] + (int)samplePos;
                        byte* sampleBelow = sample + 1;
                        byte* nextVectorSampleBelow = nextVectorSample + 1;
                        uint tissueValue = (*sample * weightCurrent + *nextVectorSample * weightNext) >> API.TMSC_SHIFT;
                        uint tissueValueBelow = (*sampleBelow * weightCurrent + *nextVectorSampleBelow * weightNext) >> API.TMSC_SHIFT;
                        tissueValue = tissueValue * fractionRest + tissueValueBelow * fraction >> API.TMSC_SHIFT;
                        // Where flow has no data at this depth the pixel shows the tissue colour
                        // only.
                        if (samplePos2 < 0f || samplePos2 >= noSamples2 - 1)
                        {
                            row[i] = colorTable1[(int)tissueValue];
                            continue;
                        }
                        ushort* flowSample = vectors2[vectorIndex2] + (int)samplePos2;
                        ushort* nextVectorFlowSample = vectors2[nextVectorIndex2] + (int)samplePos2;
                        ushort* flowSampleBelow = flowSample + 1;
                        ushort* nextVectorFlowSampleBelow = nextVectorFlowSample + 1;
                        // Flow is blended across vectors first and then across depth, always
                        // through the signed blend.
                        ushort flowValue = InterpForSignedMode(*flowSample, *nextVectorFlowSample, weightCurrent2, weightNext2);
                        ushort flowValueBelow = InterpForSignedMode(*flowSampleBelow, *nextVectorFlowSampleBelow, weightCurrent2, weightNext2);
                        flowValue = InterpForSignedMode(flowValue, flowValueBelow, fractionRest2, fraction2);
                        // The flow value picks a class byte from the first 65536 entries, and
                        // class plus tissue value*256 picks the tissue rate from the part at
                        // offset 65536.
                        uint flowArb = arbLut[(int)flowValue];
                        byte rate = arbLut[((int)flowArb & 0xFF) + ((int)tissueValue << 8) + 65536];
                        // The tissue value itself, not a separate arbitration stream, selects the
                        // rate here, and the flow colour receives 64 minus that rate.
                        row[i] = CalcTransparentPixelValueT(colorTable1[(int)tissueValue], colorTable2[flowValue], rate, (byte)(64 - rate));
                    }
                }
            }
        }
    }
}
