/*
 * Constants for the transform code: scan and scanline limits, table and angle-grid scales, and
 * grids built from shift counts, such as TIMEMOTION_TRANSFORM_GRID = 1 << 8 = 256 and
 * FLOW_TIMEMOTION_TRANSFORM_GRID = 1 << 4 = 16.
 */
namespace Alsaren.GraphTransform {
    class API {
        public const int SCD_MAX_SCANS = 5;
        public const int MAX_SCANLINE_LENGTH = 12000;
        public const int YMax = 500;
        public const int MAX_INTERP_GRID = 16;
        public const int TableScale = 4096;
        public const int SCD_ANGLE_GRID = 16384;
        /// <summary>
        /// 1 &lt;&lt; 16 gives 65536, four times SCD_ANGLE_GRID.
        /// </summary>
        public const int SCD_ANGLE_GRID2 = (1 << MAX_INTERP_GRID);
        public const int TMSC_SHIFT = 8;
        // This is equivalent to 2^(TMSC_SHIFT)
        public const int TIMEMOTION_TRANSFORM_GRID = 1 << TMSC_SHIFT;
        public const float TIMEMOTION_TRANSFORM_FLOAT_GRID = (float)TIMEMOTION_TRANSFORM_GRID;
        public const int FLOW_TMSC_SHIFT = 4;
        public const int FLOW_TIMEMOTION_TRANSFORM_GRID = 1 << FLOW_TMSC_SHIFT;
        public const double PI = 3.1415926;

    }
}
