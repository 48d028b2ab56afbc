/*
 * Copies or zero-fills a given count of bytes at raw addresses. The caller must own every byte in
 * range. NativeArray.Resize uses MemZero on the bytes that a grow adds.
 */
namespace Alsaren.DataManager.Memory {
    using System;

    /// <summary>
    /// Byte copies and fills on unmanaged memory.
    /// </summary>
    public static class NativeMemory {
        public static unsafe void Copy(IntPtr destination, IntPtr source, int bytes) {
            // Destination comes first here, the reverse of Buffer.MemoryCopy's order.
            Buffer.MemoryCopy((void*)source, (void*)destination, bytes, bytes);
        }

        public static unsafe void MemZero(IntPtr destination, int bytes) {
            byte* start = (byte*)destination;
            for (int i = 0; i < bytes; i++) {
                start[i] = 0;
            }
        }
    }
}
