namespace Alsaren.DataManager.Data {
    /// <summary>
    /// A point or direction in the scan plane, in physical units.
    /// </summary>
    public struct DVector3D {
        public double X;
        public double Y;

        public DVector3D(double x, double y) {
            X = x;
            Y = y;
        }
    }
}
