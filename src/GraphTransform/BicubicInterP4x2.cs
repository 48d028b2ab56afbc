using System;
using System.Diagnostics;

namespace Alsaren.GraphTransform
{
    /// <summary>
    /// Works like BicubicInterP2x4 but reads four columns across two rows. Columns outside the row
    /// are replaced by the nearest column inside it.
    /// </summary>
    class BicubicInterP4x2 : IPolicy
    {
        // storage for the Bicubic Lut
        private static UInt64[] m_BicubicWeightLut;
        // storage for the Bicubic Coefficients
        private static double[] m_Coeff_Bicubic;   

        //----------------------------------------------------------------------------
        //
        // Desc:        Static constructor to initialize arrays for fast access at run time
        //
        // ASSUMPTIONS
        // ===========
        // Built for TIMD
        // Packed Word = 2 x signed word
        // WordWeight[0] is the lowest word (B0W0)
        // WordWeight[1] is the highest word (B3W3)

        static unsafe BicubicInterP4x2()   
       {
           // allocate space
           m_BicubicWeightLut = new UInt64[512];

           // obtain an unsigned byte pointer to the destination
           // storage the packed words
           // TIMD is big endian
           m_Coeff_Bicubic = new double[64];
           // Uses the same sixteen four-tap groups as BicubicInterP2x4. Each group is symmetric
           // with its mirror group, 16-k.
           m_Coeff_Bicubic[0] = 6.98000000e-02; m_Coeff_Bicubic[1] = 8.60400000e-01; m_Coeff_Bicubic[2] = 6.98000000e-02; m_Coeff_Bicubic[3] = 0.00000000e+00;
           m_Coeff_Bicubic[4] = 3.44000000e-02; m_Coeff_Bicubic[5] = 8.57500000e-01; m_Coeff_Bicubic[6] = 1.15900000e-01; m_Coeff_Bicubic[7] = -7.70000000e-03;
           m_Coeff_Bicubic[8] = 4.20000000e-03; m_Coeff_Bicubic[9] = 8.48100000e-01; m_Coeff_Bicubic[10] = 1.73500000e-01; m_Coeff_Bicubic[11] = -2.58000000e-02;
           m_Coeff_Bicubic[12] = -2.23000000e-02; m_Coeff_Bicubic[13] = 8.30500000e-01; m_Coeff_Bicubic[14] = 2.39600000e-01; m_Coeff_Bicubic[15] = -4.79000000e-02;
           m_Coeff_Bicubic[16] = -4.58000000e-02; m_Coeff_Bicubic[17] = 8.03800000e-01; m_Coeff_Bicubic[18] = 3.11400000e-01; m_Coeff_Bicubic[19] = -6.94000000e-02;
           m_Coeff_Bicubic[20] = -6.64000000e-02; m_Coeff_Bicubic[21] = 7.67400000e-01; m_Coeff_Bicubic[22] = 3.86200000e-01; m_Coeff_Bicubic[23] = -8.71000000e-02;
           m_Coeff_Bicubic[24] = -8.35000000e-02; m_Coeff_Bicubic[25] = 7.21300000e-01; m_Coeff_Bicubic[26] = 4.61400000e-01; m_Coeff_Bicubic[27] = -9.92000000e-02;
           m_Coeff_Bicubic[28] = -9.62000000e-02; m_Coeff_Bicubic[29] = 6.66300000e-01; m_Coeff_Bicubic[30] = 5.34600000e-01; m_Coeff_Bicubic[31] = -1.04700000e-01;
           m_Coeff_Bicubic[32] = -1.03600000e-01; m_Coeff_Bicubic[33] = 6.03600000e-01; m_Coeff_Bicubic[34] = 6.03600000e-01; m_Coeff_Bicubic[35] = -1.03600000e-01;
           m_Coeff_Bicubic[36] = -1.04700000e-01; m_Coeff_Bicubic[37] = 5.34600000e-01; m_Coeff_Bicubic[38] = 6.66300000e-01; m_Coeff_Bicubic[39] = -9.62000000e-02;
           m_Coeff_Bicubic[40] = -9.92000000e-02; m_Coeff_Bicubic[41] = 4.61400000e-01; m_Coeff_Bicubic[42] = 7.21300000e-01; m_Coeff_Bicubic[43] = -8.35000000e-02;
           m_Coeff_Bicubic[44] = -8.71000000e-02; m_Coeff_Bicubic[45] = 3.86200000e-01; m_Coeff_Bicubic[46] = 7.67400000e-01; m_Coeff_Bicubic[47] = -6.64000000e-02;
           m_Coeff_Bicubic[48] = -6.94000000e-02; m_Coeff_Bicubic[49] = 3.11400000e-01; m_Coeff_Bicubic[50] = 8.03800000e-01; m_Coeff_Bicubic[51] = -4.58000000e-02;
           m_Coeff_Bicubic[52] = -4.79000000e-02; m_Coeff_Bicubic[53] = 2.39600000e-01; m_Coeff_Bicubic[54] = 8.30500000e-01; m_Coeff_Bicubic[55] = -2.23000000e-02;
           m_Coeff_Bicubic[56] = -2.58000000e-02; m_Coeff_Bicubic[57] = 1.73500000e-01; m_Coeff_Bicubic[58] = 8.48100000e-01; m_Coeff_Bicubic[59] = 4.20000000e-03;
           m_Coeff_Bicubic[60] = -7.70000000e-03; m_Coeff_Bicubic[61] = 1.15900000e-01; m_Coeff_Bicubic[62] = 8.57500000e-01; m_Coeff_Bicubic[63] = 3.44000000e-02;

           // Pinned so that every pair of UInt64 entries can be written as eight shorts.
           fixed (UInt64* pBicubicWeightLut = m_BicubicWeightLut)
           {
               // Here phase is the outer index. The entry index is 2*(offset + phase*16), the
               // transpose of BicubicInterP2x4, where phase is the inner index.
               for (int phase = 0; phase < 16; phase++)
               {
                   for (int offset = 0; offset < 16; offset++)
                   {
                       // This fraction gives the share of each tap that goes to the first of the
                       // two rows. Phase 4 gives 0.25.
                       float fOffset = phase / 16.0f;
                       int coeff0, coeff1, coeff2_left, coeff2_right, coeff3_left, coeff3_right, coeff4_left, coeff4_right;

                       // Rounds away from zero, so a negative tap gives a more negative integer.
                       if (m_Coeff_Bicubic[offset*4] > 0.0f)
                       {
                           coeff1 = (int)(API.TableScale * m_Coeff_Bicubic[offset * 4] * fOffset + 0.5f);
                       }
                       else
                       {
                           coeff1 = (int)(API.TableScale * m_Coeff_Bicubic[offset * 4] * fOffset - 0.5f);
                       }

                       if (m_Coeff_Bicubic[offset * 4 + 1] > 0.0f)
                       {
                           coeff2_left = (int)(API.TableScale * m_Coeff_Bicubic[offset * 4 + 1] * fOffset + 0.5f);
                       }
                       else
                       {
                           coeff2_left = (int)(API.TableScale * m_Coeff_Bicubic[offset * 4 + 1] * fOffset - 0.5f);
                       }
                       // The second-row share is the truncated tap minus the rounded first-row
                       // share. For example, with tap 0.8575 at phase 4: 3512 - 878 = 2634.
                       coeff2_right = (int)(API.TableScale * m_Coeff_Bicubic[offset * 4 + 1]) - coeff2_left;

                       if (m_Coeff_Bicubic[offset * 4 + 2] > 0.0f)
                       {
                           coeff3_left = (int)(API.TableScale * m_Coeff_Bicubic[offset * 4 + 2] * fOffset + 0.5f);
                       }
                       else
                       {
                           coeff3_left = (int)(API.TableScale * m_Coeff_Bicubic[offset * 4 + 2] * fOffset - 0.5f);
                       }
                       coeff3_right = (int)(API.TableScale * m_Coeff_Bicubic[offset * 4 + 2]) - coeff3_left;

                       if (m_Coeff_Bicubic[offset * 4 + 3] > 0.0f)
                       {
                           coeff4_left = (int)(API.TableScale * m_Coeff_Bicubic[offset * 4 + 3] * fOffset + 0.5f);
                       }
                       else
                       {
                           coeff4_left = (int)(API.TableScale * m_Coeff_Bicubic[offset * 4 + 3] * fOffset - 0.5f);
                       }
                       coeff4_right = (int)(API.TableScale * m_Coeff_Bicubic[offset * 4 + 3]) - coeff4_left;

                       // coeff0 takes the leftover rounding, so all eight weights always add up to
                       // 4096.
                       coeff0 = API.TableScale - (coeff1 + coeff2_left + coeff2_right + coeff3_left + coeff3_right + coeff4_left + coeff4_right);

                       // write a packed word
                       // B0 = coefficient for pixel-1
                       // B1 = coefficient for pixel
                       // B2 = coefficient for pixel+1
                       // B3 = coefficient for pixel+2
                       // TIMD is big endian
                       // WordWeight[0] is the lowest word (B0W0)
                       // WordWeight[1] is the highest word (B3W3)
                       short* pWord = (short*)&pBicubicWeightLut[2 * (offset + (phase << 4))];

                       // Since coeff0 is derived from the others, this sum can only differ from
                       // 4096 if the integers overflow.
                       _ASSERTE(API.TableScale == (coeff0 + coeff1 + coeff2_left + coeff2_right + coeff3_left + coeff3_right + coeff4_left + coeff4_right));

                       // they must fit in 16bit word
                       _ASSERTE(coeff0 <= 32767);
                       _ASSERTE(coeff0 >= -32768);
                       _ASSERTE(coeff1 <= 32767);
                       _ASSERTE(coeff1 >= -32768);
                       _ASSERTE(coeff2_left <= 32767);
                       _ASSERTE(coeff2_left >= -32768);
                       _ASSERTE(coeff2_right <= 32767);
                       _ASSERTE(coeff2_right >= -32768);
                       _ASSERTE(coeff3_left <= 32767);
                       _ASSERTE(coeff3_left >= -32768);
                       _ASSERTE(coeff3_right <= 32767);
                       _ASSERTE(coeff3_right >= -32768);
                       _ASSERTE(coeff4_left <= 32767);
                       _ASSERTE(coeff4_left >= -32768);
                       _ASSERTE(coeff4_right <= 32767);
                       _ASSERTE(coeff4_right >= -32768);
                       *pWord++ = (short)coeff0;
                       *pWord++ = (short)coeff1;
                       *pWord++ = (short)coeff2_right;
                       *pWord++ = (short)coeff2_left;
                       *pWord++ = (short)coeff3_right;
                       *pWord++ = (short)coeff3_left;
                       *pWord++ = (short)coeff4_right;
                       *pWord = (short)coeff4_left;
                   }
               }
               // by convention set entry 0 to 0
               m_BicubicWeightLut[0] = 0;
               // Index 0 is forced to zero weights, so a weight index of 0 gives a result of 0.
               m_BicubicWeightLut[1] = 0;
           }
       }

        /// <summary>
        /// Calls are removed in builds that do not define DEBUG, including how their arguments are
        /// evaluated.
        /// </summary>
        [Conditional("DEBUG")]
        static void _ASSERTE(bool condition)
        {
            if (!condition)
            {
                // Stops only when a debugger is attached; otherwise execution continues.
                System.Diagnostics.Debugger.Break();
            }
        }

        //----------------------------------------------------------------------------
        //
        // Desc: interpolate dest pixel based on 4 x 2 bicubic
        //     interpolation using GPR registers only
        //
        // Parms:       Stream      - ptr to the base of the input bitmap
        //              WeightArray - IPPWeighting Factors (probably calculated in the top loops)
        //              iBeamLen    - Distance from each pixel whose value is to be calculated to the
        //                                  the pixel to the right (in the same dim)
        //              iVInc       - Distance between scanlines(beam bundles as in example)
        //               NoBeams     - NoBeams in a dim with -1 for power of 2 subtraction
        //
        // Returns: resulting interpolated value for the pixel
        //                calculated as a function of its surrounding pixels and the
        //                quad-weighting factor [dest][coeff*src]
        //
        public unsafe long Interpolation(Byte* stream, UInt32 wa, int vInc, int noBeams)
        {
            // destination variable
            // a = x + mZoom
            // this is not the correct location in src to drag!
            // this is the location relative to the current location
            byte* uSrc = stream + (wa >> 8);
            // A uSrc below stream+1 is the first column of the first row, which has no left
            // neighbour. Only the first row is checked against this bound.
            byte* pColumn1 = stream + 1;
            // From this point, uSrc+2 would fall in the next row. The bound is only tested against
            // the first row's addresses.
            byte* pColumn2 = stream + (vInc - 2);

            // The low 8 bits choose the weight set, and the bits above them give the byte offset
            // into the source.
            short wWeightIndex = (short)(wa & 0xff);
            fixed (UInt64* pBicubicWeightLut = m_BicubicWeightLut)
            {
                // Each weight set takes two UInt64 entries, so the index is doubled.
                short* pWord = (short*)&pBicubicWeightLut[wWeightIndex << 1];
                long iDestination = 0;
                // process 4 pixels from the src
                // uo ==> column -1
                // u1 ==> column 0
                // u2 ==> column 1
                // u3 ==> column 2
                // do the interpolation in the X dimension eight pixels at a time
                // Dest(Row,Column) = W0*Src(Row-1,Column-1) + W1*Src(Row-1,Column) +
                //                         W2*Src(Row-1,Column+1) + W3*Src(Row-1,Column+2) +
                //                         W4*Src(Row,Column-1) + W5*Src(Row,Column) +
                //                         W6*Src(Row,Column+1) + W7*Src(Row,Column+2) +
                //                         W0*Src(Row+1,Column-1) + W1*Src(Row+1,Column) +
                //                         W2*Src(Row+1,Column+1) + W3*Src(Row+1,Column+2) +
                //                         W0*Src(Row+2,Column-1) + W1*Src(Row+2,Column) +
                //                         W2*Src(Row+2,Column+1) + W3*Src(Row+2,Column+2)
                if (uSrc >= pColumn1)    // uSrc[-1] is in range
                {
                    // Weights go in pairs of columns: column -1 in both rows, then column 0, then
                    // 1, then 2.
                    iDestination = *pWord++ * *(uSrc - 1);
                    iDestination += *pWord++ * *(uSrc - 1 + vInc); // column 0 and 1
                }
                else
                {
                    // At the left edge, column 0 takes the place of column -1 so all eight weights
                    // are still applied.
                    iDestination = *pWord++ * *uSrc;
                    iDestination += *pWord++ * *(uSrc + vInc);      // column 0 and 1

                }
                // Columns 0 and 1 are always read, in both rows.
                iDestination += *pWord++ * *uSrc;
                iDestination += *pWord++ * *(uSrc + vInc);          // column -1 and 0
                iDestination += *pWord++ * *(uSrc + 1);
                iDestination += *pWord++ * *(uSrc + 1 + vInc);      // column 0 and 1

                // At the right edge, column 1 is used twice in place of column 2.
                if (uSrc >= pColumn2)    // uSrc[2] is out of range
                {
                    iDestination += *pWord++ * *(uSrc + 1);
                    iDestination += *pWord++ * *(uSrc + 1 + vInc);      // column 0 and 1
                }
                else
                {
                    iDestination += *pWord++ * *(uSrc + 2);
                    // This is the last weight, so pWord is not advanced.
                    iDestination += *pWord * *(uSrc + 2 + vInc);        // column 0 and 1
                }
                // divide the accumulator by 4096 to renormalize
                iDestination >>= 12;

                //Renormalize pixel
                if (iDestination < 0)
                {
                    // Negative taps can push the sum outside 0..255, so the result is clamped to a
                    // byte.
                    iDestination = 0;
                }
                else if (iDestination > 255)
                {
                    iDestination = 255;
                }

                // return 8-bits of interpolated pixel value
                return iDestination;
            }
        }
    }
}
