using System;
using System.Diagnostics;

namespace Alsaren.GraphTransform
{
    /// <summary>
    /// Computes one output pixel from eight source bytes, two per row across four rows, using
    /// 16-bit weights that sum to 4096; rows outside the image are replaced by the nearest row
    /// inside.
    /// </summary>
    class BicubicInterP2x4 : IPolicy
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

        static unsafe BicubicInterP2x4()
        {
            // allocate space
            m_BicubicWeightLut = new UInt64[512];

            // obtain an unsigned byte pointer to the destination
            // storage the packed words
            // TIMD is big endian

            // create the different roll-off positions for the Bicubic Weighting Lut
            m_Coeff_Bicubic = new double[64];
            // Sixteen groups of four taps each; group k occupies indices 4k..4k+3, and groups 1
            // and 15, 2 and 14, and so on are mirror images of each other.
            m_Coeff_Bicubic[0] = 6.98000000e-02; m_Coeff_Bicubic[1] = 8.60400000e-01; m_Coeff_Bicubic[2] = 6.98000000e-02; m_Coeff_Bicubic[3] = 0.00000000e+00;
            m_Coeff_Bicubic[4] = 3.44000000e-02; m_Coeff_Bicubic[5] = 8.57500000e-01; m_Coeff_Bicubic[6] = 1.15900000e-01; m_Coeff_Bicubic[7] = -7.70000000e-03;
            m_Coeff_Bicubic[8] = 4.20000000e-03; m_Coeff_Bicubic[9] = 8.48100000e-01; m_Coeff_Bicubic[10]= 1.73500000e-01; m_Coeff_Bicubic[11]= -2.58000000e-02;
            m_Coeff_Bicubic[12]=-2.23000000e-02; m_Coeff_Bicubic[13]= 8.30500000e-01; m_Coeff_Bicubic[14]= 2.39600000e-01; m_Coeff_Bicubic[15]= -4.79000000e-02;
            m_Coeff_Bicubic[16]=-4.58000000e-02; m_Coeff_Bicubic[17]= 8.03800000e-01; m_Coeff_Bicubic[18]= 3.11400000e-01; m_Coeff_Bicubic[19]= -6.94000000e-02;
            m_Coeff_Bicubic[20]=-6.64000000e-02; m_Coeff_Bicubic[21]= 7.67400000e-01; m_Coeff_Bicubic[22]= 3.86200000e-01; m_Coeff_Bicubic[23]= -8.71000000e-02;
            m_Coeff_Bicubic[24]=-8.35000000e-02; m_Coeff_Bicubic[25]= 7.21300000e-01; m_Coeff_Bicubic[26]= 4.61400000e-01; m_Coeff_Bicubic[27]= -9.92000000e-02;
            m_Coeff_Bicubic[28]=-9.62000000e-02; m_Coeff_Bicubic[29]= 6.66300000e-01; m_Coeff_Bicubic[30]= 5.34600000e-01; m_Coeff_Bicubic[31]= -1.04700000e-01;
            m_Coeff_Bicubic[32]=-1.03600000e-01; m_Coeff_Bicubic[33]= 6.03600000e-01; m_Coeff_Bicubic[34]= 6.03600000e-01; m_Coeff_Bicubic[35]= -1.03600000e-01;
            m_Coeff_Bicubic[36]=-1.04700000e-01; m_Coeff_Bicubic[37]= 5.34600000e-01; m_Coeff_Bicubic[38]= 6.66300000e-01; m_Coeff_Bicubic[39]= -9.62000000e-02;
            m_Coeff_Bicubic[40]=-9.92000000e-02; m_Coeff_Bicubic[41]= 4.61400000e-01; m_Coeff_Bicubic[42]= 7.21300000e-01; m_Coeff_Bicubic[43]= -8.35000000e-02;
            m_Coeff_Bicubic[44]=-8.71000000e-02; m_Coeff_Bicubic[45]= 3.86200000e-01; m_Coeff_Bicubic[46]= 7.67400000e-01; m_Coeff_Bicubic[47]= -6.64000000e-02;
            m_Coeff_Bicubic[48]=-6.94000000e-02; m_Coeff_Bicubic[49]= 3.11400000e-01; m_Coeff_Bicubic[50]= 8.03800000e-01; m_Coeff_Bicubic[51]= -4.58000000e-02;
            m_Coeff_Bicubic[52]=-4.79000000e-02; m_Coeff_Bicubic[53]= 2.39600000e-01; m_Coeff_Bicubic[54]= 8.30500000e-01; m_Coeff_Bicubic[55]= -2.23000000e-02;
            m_Coeff_Bicubic[56]=-2.58000000e-02; m_Coeff_Bicubic[57]= 1.73500000e-01; m_Coeff_Bicubic[58]= 8.48100000e-01; m_Coeff_Bicubic[59]= 4.20000000e-03;
            m_Coeff_Bicubic[60]=-7.70000000e-03; m_Coeff_Bicubic[61]= 1.15900000e-01; m_Coeff_Bicubic[62]= 8.57500000e-01; m_Coeff_Bicubic[63]= 3.44000000e-02;

            // The table is pinned so that each pair of 64-bit entries can be written as eight
            // consecutive shorts.
            fixed (UInt64* pBicubicWeightLut = m_BicubicWeightLut)
            {
                // Sixteen phases times sixteen offsets gives 256 entries, each using two UInt64s,
                // which fills all 512 slots of the table.
                for (int phase = 0; phase < 16; phase++)
                {
                    for (int offset = 0; offset < 16; offset++)
                    {
                        // The phase is the fraction of each tap given to the left column. For
                        // phase 8 the fraction is 0.5.
                        float fOffset = phase / 16.0f;
                        int coeff0, coeff1, coeff2_left, coeff2_right, coeff3_left, coeff3_right, coeff4_left, coeff4_right;

                        // Rounds away from zero, so a negative tap rounds to a more negative
                        // integer and not toward zero.
                        if (m_Coeff_Bicubic[offset * 4] > 0.0f)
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
                        // The right share is the truncated whole tap minus the rounded left share,
                        // so left plus right always equals the truncated tap. For example, with
                        // tap 0.8604 at phase 8: 3524 - 1762 = 1762.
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

                        // coeff0 takes up whatever rounding error is left over, so the eight
                        // weights always sum to exactly 4096. Changing any other coefficient
                        // therefore changes coeff0.
                        coeff0 = API.TableScale - (coeff1 + coeff2_left + coeff2_right + coeff3_left + coeff3_right + coeff4_left + coeff4_right);

                        // write a packed word
                        // B0 = coefficient for pixel-1
                        // B1 = coefficient for pixel
                        // B2 = coefficient for pixel+1
                        // B3 = coefficient for pixel+2
                        // TIMD is big endian
                        // WordWeight[0] is the lowest word (B0W0)
                        // WordWeight[1] is the highest word (B3W3)
                        short* pWord = (short*)&pBicubicWeightLut[2 * (phase + (offset << 4))];
                        // Checks the unity-gain sum. Since coeff0 is derived from the others, this
                        // can only fail if the integers overflow.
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
            }

            // by convention set entry 0 to 0
            m_BicubicWeightLut[0] = 0;
            // Index 0 (phase 0, offset 0) is forced to all-zero weights, so a weight index of 0
            // produces a result of 0 and not a copy of the source.
            m_BicubicWeightLut[1] = 0;
        }

        /// <summary>
        /// Because of the Conditional attribute, every call to this method, including how its
        /// argument is evaluated, is removed in builds that do not define DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        static void _ASSERTE(bool condition)
        {
            if (!condition)
            {
                // Stops in an attached debugger when the condition fails. In DEBUG builds,
                // execution goes on if no debugger is attached.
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
            // This boundary is the start of the second row. Any uSrc before it has no row above
            // it.
            byte* pColumn1 = stream + vInc;
            // This boundary starts the row noBeams-2 rows down. From there on, uSrc + 2*vInc would
            // read past the last row.
            byte* pColumn2 = stream + (vInc * (noBeams - 2));
            int vInc2 = vInc * 2;
            // The low 8 bits of wa select one of 256 weight sets. The bits above them give the
            // byte offset from stream.
            short wWeightIndex = (short)(wa & 0xff);
            fixed (UInt64* pBicubicWeightLut = m_BicubicWeightLut)
            {
                // Each weight set takes up two UInt64 entries, which is why the index is doubled
                // to find its eight shorts.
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
                if (uSrc >= pColumn1)                       // uSrc[-vInc] is in range
                {
                    // The weights are taken in storage order, and each row uses two of them: row
                    // -1 uses coeff0 and coeff1.
                    iDestination = *pWord++ * *(uSrc - vInc);

                    iDestination += *pWord++ * *(uSrc - vInc + 1); // column 0 and 1
                }
                else
                {
                    // At the top edge, row 0 is reused in place of row -1, so the pair of weights
                    // is still used and the weight total stays 4096.
                    iDestination = *pWord++ * *uSrc; // column 0 and 1
                    iDestination += *pWord++ * *(uSrc + 1); // column 0 and 1

                }
                // Rows 0 and +1 are always read, so the caller has to ensure both rows exist.
                iDestination += *pWord++ * *uSrc;
                iDestination += *pWord++ * *(uSrc + 1);
                iDestination += *pWord++ * *(uSrc + vInc); // column -1 and 0
                iDestination += *pWord++ * *(uSrc + vInc + 1); // column 0 and 1

                // At the bottom edge, row +1 is used twice in place of row +2.
                if (uSrc >= pColumn2)                       // uSrc[vInc2] is out of range
                {
                    iDestination += *pWord++ * *(uSrc + vInc); // column -1 and 0
                    iDestination += *pWord++ * *(uSrc + vInc + 1); // column 0 and 1
                }
                else
                {
                    iDestination += *pWord++ * *(uSrc + vInc2); // column -1 and 0
                    // This is the last weight, so pWord is not advanced.
                    iDestination += *pWord * *(uSrc + vInc2 + 1); // column 0 and 1
                }
                // divide the accumulator by 4096 to renormalize
                iDestination >>= 12;

                //Renormalize pixel
                if (iDestination < 0)
                {
                    // Negative bicubic taps can push the sum below 0 or above 255 near sharp
                    // edges, so the result is clamped to a byte.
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
    };

}
