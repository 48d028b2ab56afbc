namespace Alsaren.Infrastructure.DataTypes {
    /// <summary>
    /// A pixel rectangle; Right and Bottom are exclusive.
    /// </summary>
    public struct IntRect {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
