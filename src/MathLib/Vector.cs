namespace Alsaren.MathLib {
    using System;
    using Alsaren.ScanHq.Common;

    /// <summary>
    /// A list of values; Vector(n) holds n default elements, ready to be indexed.
    /// </summary>
    public class Vector<T> : NotifyList<T> {
        public Vector() {
        }

        public Vector(int n) : this(n, () => default(T)) {
        }

        public Vector(int n, Func<T> make) {
            for (int i = 0; i < n; i++) {
                Add(make());
            }
        }

        public void CopyFrom(T[] items) {
            Clear();
            AddRange(items);
        }

        public void AddRange(T[] items, int start, int count) {
            AddRange(new ArraySegment<T>(items, start, count));
        }
    }
}
