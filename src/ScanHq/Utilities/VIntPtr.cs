namespace Alsaren.ScanHq.Utilities {
    using System;

    /// <summary>
    /// An int pointer that can be held in locals of safe code; + moves it by whole ints.
    /// </summary>
    public unsafe struct VIntPtr {
        private readonly int* _ptr;

        public VIntPtr(IntPtr address) {
            _ptr = (int*)address;
        }

        public int this[int index] {
            set { _ptr[index] = value; }
        }

        public static VIntPtr operator +(VIntPtr pointer, int offset) {
            return new VIntPtr((IntPtr)(pointer._ptr + offset));
        }
    }
}
