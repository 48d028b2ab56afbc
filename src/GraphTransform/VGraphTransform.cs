/*
 * Implements IGraphTransform on top of a CScanConvertorImpl that the instance owns. Each frame
 * call checks the destination, copies the stream pointers, stream types, color tables and pitch
 * into public fields of that object, then calls its DuplexConvert or Convert. Because those fields
 * are shared state, each call overwrites what the previous one set, and calls on one instance must
 * not overlap. The tissue-plus-color paths can first smooth the tissue stream into a scratch
 * buffer, and they run the anti-alias filter before conversion. Time-motion calls skip the
 * converter and pass the stored grid geometry straight to ScanConvertFuncT.
 */
using System;

using Alsaren.DataManager.Process;
using Alsaren.DataManager.Infrastructure;
using Alsaren.MathLib;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.DataManager.Utilities;

namespace Alsaren.GraphTransform
{
    public class VGraphTransform : IGraphTransform
    {
        /// <summary>
        /// Holds every scan-conversion setting and frame pointer; set to null by Dispose, after
        /// which any other call fails.
        /// </summary>
        private CScanConvertorImpl _impl;
        /// <summary>
        /// Two scans: index 0 is used for the first (tissue) stream and index 1 for the second in
        /// the time-motion mix.
        /// </summary>
        private const int maxScans = 2;
        private uint _backgroundColor;
        private uint _backgroudColor = 0;

        /// <summary>
        /// Starts both scans with a "Sector" grid and CMF2DMode as the display mode until
        /// parameters change them.
        /// </summary>
        public VGraphTransform(ImagePP imagePP)
        {
            _impl = new CScanConvertorImpl(maxScans, imagePP);
            for (int i = 0; i < maxScans; i++)
            {
                _impl.m_GridType[i] = "Sector";
            }
            _impl.m_DisplayMode = FImModesEnum.CMF2DMode; // default mode
        }

        #region IGraphTransform Members

        /// <summary>
        /// Nulling the field makes a second Dispose harmless.
        /// </summary>
        public void Dispose()
        {
            if (_impl != null)
            {
                _impl.Dispose();
                _impl = null;
            }
        }

        public bool SetParameter(RecordParams param, string mode, object value)
        {
            try
            {
                return _impl.SetParameter(param, mode, value);
            }
            catch (Exception e)
            {
                // Any exception from the implementation is logged with the mode and parameter name
                // and turned into a false return.
                Logger.WriteLineError("VGraphTransform.SetParameter({0}.{1}, value={2}) failed. ex:{3}", mode, VName.ToDesc(param), value, e);
            }
            return false;
        }

        public bool Initialize()
        {
            return _impl.Initialize();
        }

        public bool InitializeTissueOnly()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns null when the implementation reports failure, so callers cannot tell a failed
        /// lookup from a stored null.
        /// </summary>
        public object GetParameter(RecordParams paramId, string mode)
        {
            object value;
            if (_impl.GetParameter(paramId, mode, out value))
            {
                return value;
            }
            return null;
        }      

        /// <summary>
        /// Tissue plus color duplex frame: the tissue stream may be smoothed for arbitration, the
        /// anti-alias filter runs on stream1, and DuplexConvert then draws both.
        /// </summary>
        public void TransformBFrameMix(TransformParam stream1, TransformParam stream2,
                                        int pitch, NativeArray destination, IntRect dirtyRect)
        {
            // A null destination or a zero pitch is rejected before any implementation state is
            // changed.
            if (destination.Start == IntPtr.Zero || pitch == 0)
            {
                throw new InvalidOperationException("GraphTransform 1");
            }

            // Scratch buffer for the smoothed tissue copy. DuplexConvert runs inside this using
            // block, so m_streamArb still points at allocated memory while it is read.
            using (NativeArray tissueBuffer = new NativeArray(6000000))
            {
                BytePtr tissueStream = new BytePtr(tissueBuffer.Start);

                // if arb smoothing is not applied, use stream1
                int vectorSize = ((CDuplex2DScanConvertInfo)_impl.m_info).m_vectorIncrement;
                int noBeams = ((CDuplex2DScanConvertInfo)_impl.m_info).m_noBeams;

                // A weight of 0, which is also the default when the setting is missing, turns
                // smoothing off; any other value becomes the center weight of the smoothing
                // kernel.
                int centerWeight = _impl.ImagePPRes.GetValue("Flow_Spatial_Smoothing", "ArbSmoothCenterWeight", 0);

                // Without smoothing, the arbitration stream is stream1 itself and the scratch
                // buffer goes unused.
                if (centerWeight == 0)
                    tissueStream = new BytePtr(stream1._stream);
                else
                    smoothTissueFrame(new BytePtr(stream1._stream), tissueStream, vectorSize, noBeams, centerWeight);

                _impl.m_duplexScan = true;
                _impl.m_onlyColor = false;
                _impl.m_streamType1 = stream1._streamType;
                _impl.m_streamType2 = stream2._streamType;
                _impl.m_stream1 = stream1._stream;
                _impl.m_streamArb = (IntPtr)tissueStream;
                _impl.m_stream2 = stream2._stream;
                _impl.m_colorTable1 = stream1._colorTable;
                _impl.m_colorTable2 = stream2._colorTable;
                _impl.m_pitch = (uint)pitch;

                // Filters stream1 into m_antiAliasImgRes; the success flag is stored so the
                // conversion can tell whether that result is usable.
                _impl.m_bAntiAliasFilterSuccess = _impl.m_antiAliasFilter.filtImage2DData(new BytePtr(_impl.m_stream1),
                                                                                        new BytePtr(_impl.m_antiAliasImgRes.Start));

                _impl.DuplexConvert(destination, dirtyRect);
            }
        }

        /// <summary>
        /// Same duplex set-up as TransformBFrameMix, but with no smoothing and no anti-alias pass.
        /// </summary>
        public void TransformBPPIFrame(TransformParam stream1, TransformParam stream2,
                                        int pitch, NativeArray destination, IntRect dirtyRect)
        {
            if (destination.Start == IntPtr.Zero || pitch == 0)
            {
                throw new InvalidOperationException("GraphTransform 2");
            }

            _impl.m_duplexScan = true;
            _impl.m_onlyColor = false;
            _impl.m_streamType1 = stream1._streamType;
            _impl.m_streamType2 = stream2._streamType;
            _impl.m_stream1 = stream1._stream;
            // No separate arbitration stream is given for this frame type.
            _impl.m_streamArb = IntPtr.Zero;
            _impl.m_stream2 = stream2._stream;
            _impl.m_colorTable1 = stream1._colorTable;
            _impl.m_colorTable2 = stream2._colorTable;
            _impl.m_pitch = (uint)pitch;

            _impl.DuplexConvert(destination, dirtyRect);
        }

        /// <summary>
        /// Same steps as TransformBFrameMix except m_onlyColor is true, so DuplexConvert draws only
        /// the color part.
        /// </summary>
        public void TransformColorFrameOnly(TransformParam stream1, TransformParam stream2,
                                    int pitch, NativeArray destination, IntRect dirtyRect)
        {
            if (destination.Start == IntPtr.Zero || pitch == 0)
            {
                throw new InvalidOperationException("GraphTransform 3");
            }

            using (NativeArray tissueBuffer = new NativeArray(6000000))
            {
                BytePtr tissueStream = new BytePtr(tissueBuffer.Start);

                // if arb smoothing is not applied, use stream1
                int vectorSize = ((CDuplex2DScanConvertInfo)_impl.m_info).m_vectorIncrement;
                int noBeams = ((CDuplex2DScanConvertInfo)_impl.m_info).m_noBeams;

                int centerWeight = _impl.ImagePPRes.GetValue("Flow_Spatial_Smoothing", "ArbSmoothCenterWeight", 0);

                if (centerWeight == 0)
                    tissueStream = new BytePtr(stream1._stream);
                else
                    smoothTissueFrame(new BytePtr(stream1._stream), tissueStream, vectorSize, noBeams, centerWeight);

                _impl.m_duplexScan = true;
                _impl.m_onlyColor = true;
                _impl.m_streamType1 = stream1._streamType;
                _impl.m_streamType2 = stream2._streamType;
                _impl.m_stream1 = stream1._stream;
                _impl.m_streamArb = (IntPtr)tissueStream;
                _impl.m_stream2 = stream2._stream;
                _impl.m_colorTable1 = stream1._colorTable;
                _impl.m_colorTable2 = stream2._colorTable;
                _impl.m_pitch = (uint)pitch;

                _impl.m_bAntiAliasFilterSuccess = _impl.m_antiAliasFilter.filtImage2DData(new BytePtr(_impl.m_stream1),
                                                                                        new BytePtr(_impl.m_antiAliasImgRes.Start));

                _impl.DuplexConvert(destination, dirtyRect);
            }
        }

        /// <summary>
        /// Single-stream frame: duplex is off and Convert is used instead of DuplexConvert.
        /// </summary>
        public void Transform2DFrameOnly(TransformParam stream1,
                                        int pitch, NativeArray destination, IntRect dirtyRect, IntPtr needleMask, bool doNeedleEnhance = false)
        {
            if (destination.Start == IntPtr.Zero || pitch == 0)
            {
                throw new InvalidOperationException("GraphTransform 4");
            }

            _impl.m_duplexScan = false;
            _impl.m_streamType1 = stream1._streamType;
            // Both stream slots get the same stream, so any code reading the second slot sees the
            // first stream's data.
            _impl.m_streamType2 = stream1._streamType;
            _impl.m_stream1 = stream1._stream;
            _impl.m_stream2 = stream1._stream;
            _impl.m_colorTable1 = stream1._colorTable;
            _impl.m_colorTable2 = stream1._colorTable;
            _impl.m_pitch = (uint)pitch;
            _impl.m_bAntiAliasFilterSuccess = _impl.m_antiAliasFilter.filtImage2DData(new BytePtr(_impl.m_stream1),
                                                                                    new BytePtr(_impl.m_antiAliasImgRes.Start));
            _impl.Convert(destination, dirtyRect);
        }

        public void TransformPMVIFrameOnly(TransformParam stream,
                                        int pitch, NativeArray destination, IntRect dirtyRect)
        {
        }

        public void SetPMVIAccFirst(IntPtr stream, IntPtr outaccfirst, int width, int height)
        {
        }

        public void GetPMVIAccFrame(IntPtr stream, int colorindex, IntPtr outacc)
        {
        }

        public int GetPMVITimeIndex(IntPtr stream, int x, int y)
        {
            return 0;
        }

        /// <summary>
        /// Draws one time-motion line using the first scan's depth range, grid width and baseline
        /// shift.
        /// </summary>
        public void TransformTimeMotionLines(TransformParamTM stream1,
                                        int pitch, IntPtr destination, int destinationWidth, bool upDown = false)
        {
            if (destination == IntPtr.Zero || pitch == 0)
            {
                throw new InvalidOperationException("GraphTransform 5");
            }

            bool twoByTwo;
            // Two-by-two output is chosen when the destination is more than 1.5 times as wide as
            // the vector count, e.g. 400 vectors give 600, which is less than a width of 800, so
            // it is true.
            twoByTwo = (stream1.TotalVectors * 1.5 < destinationWidth);

            // A grid with zero size on either axis means no space grid has been set up; the call
            // then only logs and leaves the destination untouched.
            if ((_impl.m_TSGridSize.X > 0) && (_impl.m_TSGridSize.Y > 0))
            {
                // The baseline shift is negated when upDown is set, and pitch / 4 is passed as the
                // row stride, e.g. a pitch of 2048 becomes 512.
                ScanConvertFuncT.CreateTimeMotionLineT(stream1, destinationWidth, _impl.m_TSGridSize.Y,
                                                _impl.m_DepthStart[0], _impl.m_DepthEnd[0],
                                                _impl.m_TSOrigo.X, _impl.m_TSMaxValues.X, _impl.m_GridSize[0].X, upDown, stream1._colorTable, pitch / 4,
                                                destination, _impl.m_BaseLineShift[0] * (upDown ? -1 : 1), twoByTwo);
            }
            else
            {
                Logger.WriteLineError("GraphTransform: The space grid is invalid");
            }
        }

        /// <summary>
        /// Draws a mixed tissue/flow time-motion line, taking depth and grid width from scan 0 for
        /// stream1 and from scan 1 for stream2.
        /// </summary>
        public void TransformTimeMotionLinesMix(TransformParamTM stream1, TransformParamTM stream2,
                                        int pitch, IntPtr destination, int destinationWidth, bool upDown = false)
        {
            if (destination == IntPtr.Zero || pitch == 0)
            {
                throw new InvalidOperationException("GraphTransform 6.1");
            }

            // The order of the streams matters: stream1 must be "Tissue" and stream2 must be
            // "Flow"; anything else is logged and throws.
            if (!((stream1._streamType == "Tissue") && (stream2._streamType == "Flow")))
            {
                Logger.WriteLineError("GraphTransform: GRAPHTRANS ERR 001");
                throw new InvalidOperationException("GraphTransform 6.2");
            }

            // Only the three BTM tissue display modes allow a mix; any other mode is logged and
            // throws.
            if (!((_impl.m_DisplayMode == FImModesEnum.BTM2DTissue) ||
                    (_impl.m_DisplayMode == FImModesEnum.BTMVelTissue) ||
                    (_impl.m_DisplayMode == FImModesEnum.BTMDivTissue)))
            {
                Logger.WriteLineError("GraphTransform: GRAPHTRANS ERR 002");
                throw new InvalidOperationException("GraphTransform 6.3");
            }

            if ((_impl.m_TSGridSize.X > 0) && (_impl.m_TSGridSize.Y > 0))
            {
                // Unlike the single-line call, no two-by-two flag and no baseline shift are passed
                // here.
                ScanConvertFuncT.CreateTimeMotionMixLineT(stream1, stream2, destinationWidth,
                                                _impl.m_TSGridSize.Y,
                                                _impl.m_DepthStart[0], _impl.m_DepthEnd[0],
                                                _impl.m_DepthStart[1], _impl.m_DepthEnd[1],
                                                _impl.m_TSOrigo.X, _impl.m_TSMaxValues.X,
                                                _impl.m_GridSize[0].X, _impl.m_GridSize[1].X,
                                                upDown,
                                                _impl.m_DisplayTypePrimary[1], _impl.m_DisplayTypeSecondary[1],
                                                _impl.m_ArbitrationTable,
                                                stream1._colorTable, stream2._colorTable,
                                                (uint)(pitch / 4),
                                                destination);
            }
            else
            {
                Logger.WriteLineError("GraphTransform: The space grid is invalid");
            }
        }

        #endregion

        /// <summary>
        /// Smooths each vector (beam) of vectorSize bytes with a 5x3 kernel spanning two samples
        /// along the vector and the neighboring vectors on either side.
        /// </summary>
        private void smoothTissueFrame(BytePtr input, BytePtr output, int vectorSize, int numberOfVectors, int centerWeight)
        {
            try
            {
                int h;
                for (int v = 0; v < numberOfVectors; v++)
                {
                    BytePtr iPtr = input + (v * vectorSize);
                    BytePtr oPtr = output + (v * vectorSize);

                    // The first and last vectors use h = 0, so their "neighbor vector" terms read
                    // the vector itself and stay inside the buffer.
                    if (v == 0 || v == numberOfVectors - 1)
                        h = 0;
                    else
                        h = vectorSize;

                    // The first two samples are copied unchanged because the kernel needs two
                    // samples on each side.
                    oPtr[0] = iPtr[0];
                    oPtr[1] = iPtr[1];

                    int n = 2;
                    for (; n < vectorSize - 2; n++)
                    {
                        // The center sample has weight centerWeight, the six direct neighbors
                        // weight 2 each (12 in total), and the eight diagonal samples weight 1
                        // each (8 in total).
                        int val = iPtr[n] * centerWeight +
                                    (iPtr[n - 1] + iPtr[n + 1] + iPtr[n - 2] + iPtr[n + 2] + iPtr[n - h] + iPtr[n + h]) * 2 +
                                    iPtr[n - h - 1] + iPtr[n - h + 1] + iPtr[n - h - 2] + iPtr[n - h + 2] + iPtr[n + h - 1] + iPtr[n + h + 1] + iPtr[n + h - 2] + iPtr[n + h + 2];

                        // The divisor is the sum of the weights, so a flat region is unchanged,
                        // e.g. all 100 gives 100*(cw+20)/(cw+20) = 100.
                        int den = centerWeight + 20;

                        oPtr[n] = (byte)(val / den);
                    }

                    // After the loop n equals vectorSize - 2 (for vectors of at least four
                    // samples), so the last two samples are copied unchanged.
                    oPtr[n] = iPtr[n];
                    oPtr[n + 1] = iPtr[n + 1];
                }
            }
            catch
            {
                // Any exception is logged and swallowed, and the output may be left partly
                // written.
                Logger.WriteLineError("GraphTransform: fatal exception");
            }
        } 

        #region IGraphTransform Members


        /// <summary>
        /// Interface overload; it forwards to the overload above with the same stream, pitch,
        /// destination, width and direction.
        /// </summary>
        public void TransformTimeMotionLines(TransformParamTM stream1, int pitch, IntPtr destination, int destinationWidth, IntPtr preLine, bool upDown = false)
        {
            TransformTimeMotionLines(stream1, pitch, destination, destinationWidth, upDown);
        }

        #endregion
    }
}
