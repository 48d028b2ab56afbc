/*
 * Wraps a raw byte pointer in a struct so it can sit in fields and be indexed like an array. +
 * returns a new pointer moved by whole bytes, == and != compare addresses only, and Zero wraps the
 * null address. Indexing reads or writes Ptr[index] directly, so callers keep index inside the
 * block the pointer was made from.
 */
namespace Alsaren.DataManager.Utilities {
    using System;

    /// <summary>
    /// A byte pointer that can be held in fields and passed through safe code.
    /// </summary>
    public unsafe struct BytePtr {
        public static readonly BytePtr Zero = new BytePtr(IntPtr.Zero);

        public byte* Ptr;

        public BytePtr(IntPtr address) {
            Ptr = (byte*)address;
        }

        public byte this[int index] {
            get { return Ptr[index]; }
            set { Ptr[index] = value; }
        }

        public static BytePtr operator +(BytePtr pointer, int offset) {
            return new BytePtr((IntPtr)(pointer.Ptr + offset));
        }

        public static bool operator ==(BytePtr left, BytePtr right) {
            return left.Ptr == right.Ptr;
        }

        public static bool operator !=(BytePtr left, BytePtr right) {
            return left.Ptr != right.Ptr;
        }

        public static explicit operator IntPtr(BytePtr pointer) {
            return (IntPtr)pointer.Ptr;
        }
    }
}
