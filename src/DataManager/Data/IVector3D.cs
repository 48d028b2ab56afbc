namespace Alsaren.DataManager.Data {
    /// <summary>
    /// A whole-number size or position, such as a grid in pixels or samples by beams.
    /// </summary>
    public struct IVector3D {
        public int X;
        public int Y;

        public IVector3D(int x, int y) {
            X = x;
            Y = y;
        }
    }
}
