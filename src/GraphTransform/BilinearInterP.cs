using System;
using System.Diagnostics;

namespace Alsaren.GraphTransform
{
    /// <summary>
    /// A 2x2 bilinear interpolator. Its lookup table holds four 16-bit weights, each set packed
    /// into one UInt64 entry.
    /// </summary>
    class BilinearInterP : IPolicy
    {
        // storage for the BilinearWeightLut
        private static UInt64[] m_BilinearWeightLut;

        //----------------------------------------------------------------------------
        //
        // Desc:        Static constructor to initialize arrays in mapper for fast access at run time
        //
        // ASSUMPTIONS
        // ===========
        // Built for TIMD
        // Packed Word = 2 x signed word
        // WordWeight[0] is the lowest word
        // WordWeight[1] is the highest word


        static unsafe BilinearInterP()
        {
            // allocate space
            m_BilinearWeightLut = new UInt64[256];

            // obtain an unsigned byte pointer to the destination
            // storage the packed words

            fixed (UInt64* pBilinearWeightLut = m_BilinearWeightLut)
            {

                // Sixteen x fractions by sixteen y fractions fill all 256 entries. The index is
                // phase + offset*16.
                for (int phase = 0; phase < 16; phase++)
                {
                    for (int offset = 0; offset < 16; offset++)
                    {
                        // Fractions go up in steps of 1/16 and never reach 1.0, so pixel uSrc
                        // always has a non-zero weight.
                        float xOffset = phase / 16.0f;
                        float yOffset = offset / 16.0f;
                        // Each weight is truncated rather than rounded. For example, at x = y =
                        // 0.0625: 3600 + 240 + 240 + 16 = 4096.
                        int coeff_a = (int)(API.TableScale * (1.0f - yOffset) * (1.0f - xOffset));
                        int coeff_b = (int)(API.TableScale * (1.0f - yOffset) * (xOffset));
                        int coeff_c = (int)(API.TableScale * (yOffset) * (1.0f - xOffset));
                        int coeff_d = (int)(API.TableScale * (yOffset) * (xOffset));

                        // write a packed word
                        // B0 = coefficient for the upper left pixel
                        // B1 = coefficient for the upper middle pixel
                        // B2 = coefficient for the start pixel
                        // B3 = coefficient for the middle pixel
                        // WordWeight[0] is the lowest word (B2W0)
                        // WordWeight[1] is the highest word (B3W3)

                        short* pWord = (short*)&pBilinearWeightLut[phase + (offset << 4)];
                        // This assert relies on truncation leaving no remainder. That holds
                        // because every product of sixteenths times 4096 is a whole number.
                        _ASSERTE(API.TableScale == coeff_a + coeff_b + coeff_c + coeff_d); 
                        // they must fit in 16bit word
                        _ASSERTE(coeff_a <= 32767);
                        _ASSERTE(coeff_a >= -32768);
                        _ASSERTE(coeff_b <= 32767);
                        _ASSERTE(coeff_b >= -32768);
                        _ASSERTE(coeff_c <= 32767);
                        _ASSERTE(coeff_c >= -32768);
                        _ASSERTE(coeff_d <= 32767);
                        _ASSERTE(coeff_d >= -32768);
                        *pWord++ = (short)coeff_a;
                        *pWord++ = (short)coeff_b;
                        *pWord++ = (short)coeff_c;
                        *pWord = (short)coeff_d;
                    }
                }
            }
        }//static BilinearInterP()


        //----------------------------------------------------------------------------
        //
        // Desc: interpolate dest pixel based on (2x2 bilinear) coefficients
        //
        // Parms:       Stream      - ptr to the base of the input bitmap
        //              offset - word offset from Stream
        //              WeightArray - IPPWeighting Factors (probably calculated in the top loops)
        //              iBeamLen    - Distance from each pixel whose value is to be calculated to the
        //                                  the pixel to the right (in the same dim)
        //              iVInc       - Distance between scanlines(beam bundles as in example)
        //
        // Returns: resulting interpolated value for the pixel
        //                calculated as a function of its surrounding pixels and the
        //                bilinear-weighting factor [dest][coeff*src]
        //
        public unsafe long Interpolation(Byte* stream, UInt32 wa, int vInc, int noBeams)
        {
            // destination variable
            // this is not the correct location in src to drag!
            // this is the location relative to the current location
            byte* uSrc = stream + (wa  >> 8);
            // The low 8 bits pick the weight set; the bits above them give the byte offset of the
            // upper-left pixel.
            short wWeightIndex = (short)(wa & 0xff);

            fixed (UInt64* pBilinearWeightLut = m_BilinearWeightLut)
            {
                // Each weight set takes one UInt64, so the index is used as it is, without
                // doubling.
                short* pWord = (short*)&pBilinearWeightLut[wWeightIndex];
                long iDestination = 0;

                // process 4 pixels from the src
                // uo ==> upper-left (u0r0)
                // u1 ==> upper-right (u1r0)
                // u2 ==> lower-left  (u0r1)
                // u3 ==> lower-right (u1r1)
                iDestination = *pWord++ * *uSrc;
                // Reads one pixel to the right and one row down with no edge check, so the caller
                // must ensure both exist.
                iDestination += *pWord++ * *(uSrc + 1);
                iDestination += *pWord++ * *(uSrc + vInc);
                iDestination += *pWord++ * *(uSrc + 1 + vInc);

                // divide the accumulator by 4096 to renormalize
                iDestination >>= 12;

                //Renormalize pixel
                if (iDestination < 0)
                {
                    // All weights here are positive, so the result stays within 0..255 and these
                    // clamps only guard against it going out of range.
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

        /// <summary>
        /// Calls are removed in builds that do not define DEBUG, including how their arguments are
        /// evaluated.
        /// </summary>
        [Conditional("DEBUG")]
        static void _ASSERTE(bool condition)
        {
            if (!condition)
            {
                System.Diagnostics.Debugger.Break();
            }
        }
    };

}   // namespace
