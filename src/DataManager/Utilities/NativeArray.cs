namespace Alsaren.DataManager.Utilities {
    using System;
    using System.Runtime.InteropServices;
    using Alsaren.DataManager.Memory;

    /// <summary>
    /// A zero-filled block of unmanaged memory; Start is IntPtr.Zero while the length is 0 or
    /// after Dispose.
    /// </summary>
    public class NativeArray : IDisposable {
        public IntPtr Start { get; private set; }
        public long Length { get; private set; }

        public NativeArray(long length) {
            Resize(length);
        }

        /// <summary>
        /// Keeps the contents up to the smaller length; bytes added at the end are zero.
        /// </summary>
        public void Resize(long length) {
            if (length <= 0) {
                Dispose();
                return;
            }
            Start = Start == IntPtr.Zero ? Marshal.AllocHGlobal(new IntPtr(length)) : Marshal.ReAllocHGlobal(Start, new IntPtr(length));
            if (length > Length) {
                NativeMemory.MemZero(Start + (int)Length, (int)(length - Length));
            }
            Length = length;
        }

        public void Dispose() {
            if (Start != IntPtr.Zero) {
                Marshal.FreeHGlobal(Start);
                Start = IntPtr.Zero;
            }
            Length = 0;
        }
    }
}
