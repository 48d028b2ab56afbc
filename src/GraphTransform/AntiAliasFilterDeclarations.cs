using System;
using System.Diagnostics.CodeAnalysis;
using Alsaren.DataManager.Process;
using Alsaren.MathLib;
using Alsaren.Infrastructure;

// ----------------- Declarations ------------------

namespace Alsaren.GraphTransform
{
    // Define for bFilter antialias filter type
    internal enum AntiAliasFilterWinType
    {
        /// <summary>
        /// Declaration order fixes the values 0..4. Anti_winType relies on 0 for Rect and 1 for
        /// Gauss, so members must not be reordered.
        /// </summary>
        RectWin,
        GaussWin,
        HammingWin,
        HanningWin,
        Hybrid
    } ;

    public struct CPixelScanEntry
    {
        public int m_xStart;
        public int m_xEnd;
    };

    internal enum AntiAliasFilterParams
    {
        /// <summary>
        /// Braced ranges read start:step:end, so the order factor takes 8, 10, … 24.
        /// </summary>
        Anti_CutOff,                    // Double  [0 1MHz]
        Anti_winType,                   // Int     {0 -> Rect, 1 -> Gauss}
        Anti_OrderFactor,               // Int     {8:2:24}
        Anti_DesireGain,                // Double  {-80 40 dB}
        Anti_InputSampleRate,           // Double  [0.1 100 MHz]
        Anti_CosWinDutyRatio,           // Double  [1 2]
        Anti_OverSamplerRate,           // Int     {1:1:4}
        Anti_VectorIncrement,           // Int
        Anti_NumberOfVectors,           // Int
        Anti_FilterLevel,               // Int from 0->
        Anti_UnKnown
    };
}
