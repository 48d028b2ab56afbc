/*
 * Low-pass filters rows of byte samples that are being reduced from m_inputSamples to
 * m_outputSamples points per row. Callers set the sample counts and optional parameters, and each
 * setter marks the filter dirty. The next filtering call then regenerates odd-length symmetric FIR
 * taps (rectangular, Gaussian, or a window times a sinc) and sizes a native scratch buffer. Each
 * row is copied into that buffer with mirrored padding, convolved with the taps, and clamped to
 * 0..255. When the output count exceeds the input count, or either count is zero, the filter is in
 * pass-through and the filtering methods return false without touching the data.
 */
namespace Alsaren.GraphTransform {
    using System;

    using Alsaren.ScanHq.Common;
    using Alsaren.DataManager.Utilities;
    using Alsaren.MathLib;
    using Alsaren.ScanHq.Utilities;

    internal class AntiAliasFilter : IDisposable {
        public AntiAliasFilter() {
            initialize();
        }

        /// <summary>
        /// Taps occupy the first m_filterOrder entries; the rest stay zero because genFilterCoeffs
        /// clears the whole array before building.
        /// </summary>
        double[] m_filterCoeff = new double[MAX_FILTER_ORDER];
        double m_filterCutOff;
        uint m_filterOrder;
        double m_desireGain;
        double m_inputDataRate;
        double m_cosWinDutyRatio;
        int m_orderFactor;
        AntiAliasFilterWinType m_winType;
        int m_inputSamples;
        int m_outputSamples;
        bool m_passThrough;
        double m_overSampleRate;
        /// <summary>
        /// True whenever settings changed since the last coefficient build; the filtering methods
        /// rebuild lazily and clear it only after a successful build.
        /// </summary>
        bool m_initializeState;
        /// <summary>
        /// Byte stride between the starts of consecutive rows for the 2D filtering methods; zero
        /// makes them return false.
        /// </summary>
        int m_vectorIncrement;
        int m_numberOfVectors;

        /// <summary>
        /// Caps the tap count, which is also the size of the coefficient array.
        /// </summary>
        const int MAX_FILTER_ORDER = 125;

        /// <summary>
        /// Native scratch block sized in bytes; genFilterCoeffs grows it to hold one padded row of
        /// doubles.
        /// </summary>
        private NativeArray m_tempBuffer = new NativeArray(0);

        /// <summary>
        /// Typed view of m_tempBuffer's start address, re-taken after every resize of that block.
        /// </summary>
        unsafe double* m_signalProcessBuffer;
        Vector<double> m_databuffer;

        /// <summary>
        /// Determines the order factor as m_filterLevel + 1 each time coefficients are generated.
        /// </summary>
        int m_filterLevel;

        private bool _disposed;

        private unsafe void initialize() {
            m_filterCutOff = 0.5;
            m_filterOrder = 0;
            m_desireGain = 1;
            m_inputDataRate = 5e7;
            m_cosWinDutyRatio = 0;
            m_orderFactor = 5;
            m_winType = AntiAliasFilterWinType.HammingWin;
            m_passThrough = false;
            m_overSampleRate = 2.0;
            // Starting dirty forces the first filtering call through genFilterCoeffs, which sizes
            // the scratch buffer that is still zero-length at this point.
            m_initializeState = true;
            m_inputSamples = 0;
            m_outputSamples = 0;
            m_vectorIncrement = 0;
            m_numberOfVectors = 0;
            m_signalProcessBuffer = (double*)m_tempBuffer.Start;

            m_databuffer = new Vector<double>();

            m_filterLevel = 1;
        }
        /// <summary>
        /// The flag is set before cleanup, so later calls do nothing.
        /// </summary>
        public void Dispose() {
            if (!_disposed) {
                _disposed = true;
                OnDisposed();
            }
        }
        private unsafe void OnDisposed() {
            if (m_tempBuffer != null) {
                m_tempBuffer.Dispose();
                m_tempBuffer = null;
            }
            m_signalProcessBuffer = null;
        }

        /// <summary>
        /// Counts are per row. Repeating the same pair returns early and keeps the current taps.
        /// For 1000 in and 250 out with the default over-sample rate 2, the cutoff ratio becomes
        /// 250 / 1000 / 2 = 0.125.
        /// </summary>
        public void setInputOutputSamples(int inputSamples, int outputSamples) {
            if (m_inputSamples == inputSamples && m_outputSamples == outputSamples) {
                return;
            }
            m_inputSamples = inputSamples;
            m_outputSamples = outputSamples;

            // More outputs than inputs means the row is not being reduced, so filtering is
            // skipped.
            m_passThrough = (m_outputSamples > m_inputSamples);

            if (!m_passThrough) {
                m_filterCutOff = (double)m_outputSamples / m_inputSamples / m_overSampleRate;
            }

            m_initializeState = true;
        }

        /// <summary>
        /// Values arrive boxed and are unboxed with a direct cast, so the boxed type must match
        /// exactly; an int passed for a double setting throws InvalidCastException. Every call,
        /// even one with an unknown name that returns false, marks the taps for rebuilding.
        /// </summary>
        public bool setParameter(AntiAliasFilterParams parmName, object parmValue) {
            bool success = true;
            switch (parmName) {
                case AntiAliasFilterParams.Anti_CutOff:
                    m_filterCutOff = (double)parmValue;
                    break;
                case AntiAliasFilterParams.Anti_winType:
                    m_winType = (AntiAliasFilterWinType)parmValue;
                    break;
                case AntiAliasFilterParams.Anti_OrderFactor:
                    m_orderFactor = (int)parmValue;
                    break;
                case AntiAliasFilterParams.Anti_DesireGain:
                    m_desireGain = (double)parmValue;
                    // The gain is supplied in decibels and stored as a linear factor: 6 dB becomes
                    // 10^(6/20), about 2.0.
                    m_desireGain = Math.Pow(10.0, m_desireGain / 20.0);
                    break;
                case AntiAliasFilterParams.Anti_InputSampleRate:
                    m_inputDataRate = (double)parmValue;
                    break;
                case AntiAliasFilterParams.Anti_CosWinDutyRatio:
                    m_cosWinDutyRatio = (double)parmValue;
                    break;
                case AntiAliasFilterParams.Anti_OverSamplerRate:
                    m_overSampleRate = (double)parmValue;
                    break;
                case AntiAliasFilterParams.Anti_VectorIncrement:
                    m_vectorIncrement = (int)parmValue;
                    break;
                case AntiAliasFilterParams.Anti_NumberOfVectors:
                    m_numberOfVectors = (int)parmValue;
                    break;
                case AntiAliasFilterParams.Anti_FilterLevel:
                    m_filterLevel = (int)parmValue;
                    break;
                default:
                    success = false;
                    break;
            }
            m_initializeState = true;
            return success;
        }

        /// <summary>
        /// Returns false and forces pass-through when either count is zero or the row is upsampled.
        /// Otherwise the cutoff and order factor are recomputed from the sample counts and
        /// m_filterLevel, so values set through Anti_CutOff or Anti_OrderFactor are replaced here.
        /// </summary>
        public unsafe bool genFilterCoeffs() {
            bool success = false;
            if (m_passThrough || m_inputSamples == 0 || m_outputSamples == 0 || (m_outputSamples > m_inputSamples)) {
                m_passThrough = true;
                return success;
            }
            m_filterCutOff = (double)m_outputSamples / m_inputSamples / m_overSampleRate;

            m_orderFactor = m_filterLevel + 1;
            double cutoffFsRatio = m_filterCutOff;

            // A ratio of 1 or more is scaled by 0.5 / m_inputDataRate before it sizes and shapes
            // the filter.
            if (cutoffFsRatio >= 1) {
                cutoffFsRatio *= 0.5 / m_inputDataRate;
            }

            if (m_winType == AntiAliasFilterWinType.RectWin) {
                // Rectangular taps are rounded to an odd count, e.g. ratio 0.125 gives 4, then 5
                // taps, capped at the array size.
                m_filterOrder = Math.Min((((uint)(0.5 / cutoffFsRatio + 0.5) >> 1) << 1) + 1, MAX_FILTER_ORDER);
            } else {
                // Other windows take m_orderFactor / 4 / ratio taps per side, doubled plus one so
                // the count is odd: level 1 gives factor 2, and ratio 0.125 gives (uint)4.5 = 4,
                // hence 9 taps.
                m_filterOrder = Math.Min(((uint)(m_orderFactor * 0.25 / cutoffFsRatio + 0.5) << 1) + 1, MAX_FILTER_ORDER);
            }

            // Clearing all entries keeps stale taps from a longer previous filter out of a shorter
            // one.
            ResetValue(m_filterCoeff, 0);

            switch (m_winType) {
                case AntiAliasFilterWinType.RectWin:
                    success = genRectWinTypeFilterCoff();
                    break;
                case AntiAliasFilterWinType.GaussWin:
                    success = genGaussWinTypeFilterCoff(cutoffFsRatio);
                    break;
                default:
                    success = genFIRFilterCoff(cutoffFsRatio);
                    break;
            }

            //重置临时缓存空间
            long requireSize = (m_inputSamples + m_filterOrder) * sizeof(double);
            // One padded row needs m_inputSamples + m_filterOrder - 1 doubles, which requireSize
            // covers in bytes. The block is regrown when too small and reallocated when it exceeds
            // the need by more than Consts.MemThreshold bytes, and the raw pointer is taken again
            // afterwards.
            if (m_tempBuffer.Length < requireSize || m_tempBuffer.Length > requireSize + Consts.MemThreshold) {
                m_tempBuffer.Resize(requireSize);
                m_signalProcessBuffer = (double*)m_tempBuffer.Start;
            }
            return success;
        }
        private void ResetValue(double[] mFilterCoeff, double d) {
            for (int i = 0; i < mFilterCoeff.Length; i++) {
                mFilterCoeff[i] = d;
            }
        }
        private bool genRectWinTypeFilterCoff() {
            if (m_filterOrder == 0) {
                return false;
            }

            // Every tap gets the same value, gain over the tap count, so the taps sum to the gain.
            double amplitude = m_desireGain / m_filterOrder;
            ResetValue(m_filterCoeff, amplitude);
            return true;
        }

        /// <summary>
        /// Samples a Gaussian at m_filterOrder evenly spaced points whose spacing grows with the
        /// cutoff ratio, then scales the taps so they sum to m_desireGain.
        /// </summary>
        private bool genGaussWinTypeFilterCoff(double cutoffFsRatio) {
            if (m_filterOrder == 0) {
                return false;
            }

            double amplitude = (2.0 * Math.PI * 0.42466 * 2.0) * cutoffFsRatio;
            // idealOrder is the 1-based centre tap, so the argument starts (centre - 1) steps
            // below zero and the middle tap gets exp(0) = 1; for 5 taps the arguments run -2a, -a,
            // 0, a, 2a.
            double idealOrder = (m_filterOrder + 1) / 2.0;
            double gainSum = 0;
            double temp = (1.0 - idealOrder) * amplitude;//coefficients will start from this value

            for (int i = 0; i < m_filterOrder; i++) {
                m_filterCoeff[i] = Math.Exp(-temp * temp);
                temp += amplitude;
                gainSum += m_filterCoeff[i];
            }

            amplitude = m_desireGain / gainSum;

            for (int i = 0; i < m_filterOrder; i++) {
                m_filterCoeff[i] *= amplitude;
            }

            return true;
        }

        /// <summary>
        /// Builds a window, multiplies it by a sinc centred on the middle tap, and scales the taps
        /// to sum to 1, so m_desireGain has no effect on this path. Fewer than two taps fail
        /// because the window step divides by m_filterOrder - 1.
        /// </summary>
        private bool genFIRFilterCoff(double cutoffFsRatio) {
            if (m_filterOrder == 0 || m_filterOrder == 1) {
                return false;
            }

            // The phase runs from 0 at the first tap to 2π at the last, so the cosine windows peak
            // at the centre tap.
            double amplitude = 2 * Math.PI / (m_filterOrder - 1);
            double temp = 0;

            switch (m_winType) {
                case AntiAliasFilterWinType.HammingWin:
                    for (int i = 0; i < m_filterOrder; i++) {
                        m_filterCoeff[i] = 0.54 - 0.46 * Math.Cos(temp);
                        temp += amplitude;
                    }
                    break;
                case AntiAliasFilterWinType.HanningWin:
                    for (int i = 0; i < m_filterOrder; i++) {
                        m_filterCoeff[i] = 0.5 - 0.5 * Math.Cos(temp);
                        temp += amplitude;
                    }
                    break;
                // A flat top of about m_filterOrder * m_cosWinDutyRatio taps set to 1, with
                // Hamming halves on each side. For 9 taps and ratio 0.33: flat width (int)3.47 =
                // 3, left taper of 3 taps at phases 0, π/3, 2π/3, flat taps 3 to 5, right taper at
                // -2π/3, -π/3, 0.
                case AntiAliasFilterWinType.Hybrid: {
                        int coswinWidth = (int)(m_filterOrder * m_cosWinDutyRatio + 0.5);
                        int half_windowWidth1 = ((int)m_filterOrder - coswinWidth + 1) / 2;
                        amplitude = 2 * Math.PI / (m_filterOrder - coswinWidth);
                        for (int i = 0; i < half_windowWidth1; i++) {
                            m_filterCoeff[i] = 0.54 - 0.46 * Math.Cos(temp);
                            temp += amplitude;
                        }
                        for (int i = half_windowWidth1; i < half_windowWidth1 + coswinWidth; i++) {
                            m_filterCoeff[i] = 1;
                        }
                        // Starting the right taper at minus the left taper's last phase makes the
                        // two tapers mirror images, since cosine is even.
                        temp = amplitude * (half_windowWidth1 + coswinWidth + 1 - m_filterOrder);
                        for (int i = half_windowWidth1 + coswinWidth; i < m_filterOrder; i++) {
                            m_filterCoeff[i] = 0.54 - 0.46 * Math.Cos(temp);
                            temp += amplitude;
                        }
                    }
                    break;
                default:
                    break;
            }

            amplitude = 2 * Math.PI * cutoffFsRatio;


            if (cutoffFsRatio * m_filterOrder < 2.05) {
                amplitude *= 1.25;
            } else {
                amplitude *= 1.16;
            }

            // The argument starts (m_filterOrder - 1) / 2 steps below zero so the centre tap sits
            // at zero, where sin(x)/x is skipped and the window value kept, matching its limit of
            // 1.
            temp = amplitude * (1.0 - m_filterOrder) / 2.0;
            double gainSum = 0;
            for (uint i = 0; i < m_filterOrder; i++) {
                if (Math.Abs(temp) > 1e-7) {
                    m_filterCoeff[i] *= Math.Sin(temp) / temp;
                }
                gainSum += m_filterCoeff[i];
                temp += amplitude;
            }

            // Unit sum gives a DC gain of 1, so a constant row comes out unchanged apart from
            // truncation to a byte.
            amplitude = 1 / gainSum;

            for (uint i = 0; i < m_filterOrder; i++) {
                m_filterCoeff[i] *= amplitude;
            }

            return true;
        }


        /// <summary>
        /// Fills coeffOutput with only the active taps after regenerating them, and leaves it
        /// untouched when generation fails.
        /// </summary>
        private bool getCoeffs(Vector<double> coeffOutput) {
            if (genFilterCoeffs()) {
                coeffOutput.Clear();
                coeffOutput.AddRange(m_filterCoeff, 0, (int)m_filterOrder);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Filters one row of m_inputSamples values into outputVectorptr. The dirty flag is cleared
        /// only after a successful build, so a failed build is retried on the next call.
        /// </summary>
        private bool filtVectorData(BytePtr inputVectorptr, BytePtr outputVectorptr) {
            if (m_inputSamples == 0 || outputVectorptr == BytePtr.Zero) {
                return false;
            }

            if (m_passThrough) {
                return false;
            }

            if (m_initializeState) {
                //init filter
                if (!genFilterCoeffs()) {
                    return false;
                }
                m_initializeState = false;
            }
            filter1DSignalData(inputVectorptr, outputVectorptr, (uint)m_inputSamples);

            return true;
        }

        /// <summary>
        ///  把Image数据，当做2D数组，对X方向做重+filtering
        /// </summary>
        private bool filtImage2DData(BytePtr inputImgptr) {
            if (inputImgptr == BytePtr.Zero
                || m_vectorIncrement == 0
                || m_numberOfVectors == 0
                || m_inputSamples == 0) {
                return false;
            }

            if (m_passThrough) {
                return false;
            }

            if (m_initializeState) {
                //init filter
                if (!genFilterCoeffs()) {
                    return false;
                }
                m_initializeState = false;
            }

            BytePtr dataPtr = inputImgptr;

            if (inputImgptr != BytePtr.Zero) {
                // Rows start m_vectorIncrement bytes apart, so any bytes between one row's end and
                // the next row's start are left alone.
                for (int i = 0; i < m_numberOfVectors; i++) {
                    // Filtering in place works because the whole row is copied into the scratch
                    // buffer before any output byte is written.
                    filter1DSignalData(dataPtr, dataPtr, (uint)m_inputSamples);
                    dataPtr += m_vectorIncrement;
                }
            }

            return true;
        }

        /// <summary>
        /// Same as the in-place overload but writes each filtered row to the output image, which
        /// must use the same row stride as the input.
        /// </summary>
        public bool filtImage2DData(BytePtr inputImgptr, BytePtr outputImgptr) {
            if (inputImgptr == BytePtr.Zero
                || outputImgptr == BytePtr.Zero
                || m_vectorIncrement == 0
                || m_numberOfVectors == 0
                || m_inputSamples == 0) {
                return false;
            }

            if (m_passThrough) {
                return false;
            }

            if (m_initializeState) {
                //init filter
                if (!genFilterCoeffs()) {
                    return false;
                }
                m_initializeState = false;
            }

            BytePtr inDataptr = inputImgptr;
            BytePtr outDataptr = outputImgptr;
            if (inputImgptr != BytePtr.Zero) {
                for (int i = 0; i < m_numberOfVectors; i++) {
                    filter1DSignalData(inDataptr, outDataptr, (uint)m_inputSamples);
                    inDataptr += m_vectorIncrement;
                    outDataptr += m_vectorIncrement;
                }
            }

            return true;
        }

        /// <summary>
        /// The scratch row holds m_filterOrder / 2 padding samples on each side of the data, so
        /// output j sums the taps over input positions j - half to j + half.
        /// </summary>
        private unsafe void filter1DSignalData(BytePtr inputdataptr, BytePtr outputdataptr, uint dataSize) {
            uint numSideSamplesXtra = m_filterOrder / 2;
            uint numSamples = dataSize + numSideSamplesXtra * 2;

            for (int i = 0; i < dataSize; i++) {
                m_signalProcessBuffer[numSideSamplesXtra + i] = inputdataptr[i];
            }
            // Padding mirrors the row about its first and last samples without repeating them:
            // with 5 taps the left pad is data[2], data[1] and the right pad is data[N-2],
            // data[N-3]. Rows need more than m_filterOrder / 2 samples for these reads to stay
            // inside the data.
            for (int i = 0; i < numSideSamplesXtra; i++) {
                m_signalProcessBuffer[i] = m_signalProcessBuffer[m_filterOrder - i - 1];
                m_signalProcessBuffer[numSamples - i - 1] = m_signalProcessBuffer[numSamples - m_filterOrder + i];
            }

            for (int j = 0; j < dataSize; j++) {
                double temp = 0;
                for (int i = 0; i < m_filterOrder; i++) {
                    temp += m_filterCoeff[i] * m_signalProcessBuffer[j + i];
                }
                // Clamping to 0..255 before the byte cast keeps negative sinc lobes and overshoot
                // from wrapping around.
                temp = Math.Max(0, temp);
                outputdataptr[j] = (byte)(temp < 255.0 ? temp : 255.0);
            }
        }
    }
}
