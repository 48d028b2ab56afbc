/*
 * Wraps one native byte block that can be read and written as bytes, ushorts or uints through
 * three typed pointers into the same memory. The pointers are re-derived after construction and
 * after every real resize, so they follow the block. A static counter tracks live tables:
 * construction increments it and the first Dispose decrements it, with a log line at every fifth
 * allocation once the count reaches 400. Copies and Length work in bytes.
 */
namespace Alsaren.ProcessUnits.DisplayLib {
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading;

    using Alsaren.DataManager.Memory;
    using Alsaren.DataManager.Utilities;
    using Alsaren.Infrastructure;
    using Alsaren.MathLib;

    [Obfuscation(Exclude = true)]
    public class ColorTable : IValueAccessor<uint>, IValueAccessor<ushort>, IValueAccessor<byte>, IDisposable {
        private NativeArray _table;
        private unsafe byte* _byteAddress;
        private unsafe ushort* _shortAddress;
        private unsafe uint* _intAddress;

        private static volatile int _allocationCounter;

        private bool _disposed;

        public IntPtr Address {
            get {
                if (_table.Start == IntPtr.Zero) {
                    throw new InvalidOperationException();
                }
                return _table.Start;
            }
        }

        /// <summary>
        /// All three views alias the same bytes, so writing a uint at index 1 changes byte indexes
        /// 4 to 7.
        /// </summary>
        private unsafe void LinkAddresses() {
            _byteAddress = (byte*)_table.Start.ToPointer();
            _shortAddress = (ushort*)_table.Start.ToPointer();
            _intAddress = (uint*)_table.Start.ToPointer();
        }

        public int Length {
            get { return (int)_table.Length; }
        }

        public ColorTable(int length) {
            int allocations = Interlocked.Increment(ref _allocationCounter);
            if (allocations >= 400 && allocations % 5 == 0) {
                Logger.ForceWriteLine("ColorTable allocate: {0}", allocations);
            }
            _table = new NativeArray(length);
            LinkAddresses();
        }

        /// <summary>
        /// Relinks after resizing so the typed pointers follow whatever start address the block has
        /// afterwards.
        /// </summary>
        public void Resize(int length) {
            if (length != Length) {
                _table.Resize(length);
                LinkAddresses();
            }
        }

        /// <summary>
        /// Copies length bytes from the start of from; length must lie between 0 and the smaller of
        /// the two table lengths, checked before any copy.
        /// </summary>
        public void CopyFrom(ColorTable from, int length) {
            if (from == null) {
                throw new ArgumentNullException("from");
            }
            if (length < 0 || length > Length || length > from.Length) {
                throw new ArgumentOutOfRangeException("length", string.Format("length {0} must between (0, {1})", length, Math.Min(Length, from.Length)));
            }
            NativeMemory.Copy(_table.Start, from.Address, length);
        }

        public void CopyFrom(byte[] from, int length) {
            if (length < 0 || length > Length || length > from.Length) {
                throw new ArgumentOutOfRangeException("length", string.Format("length {0} must between (0, {1})", length, Math.Min(Length, from.Length)));
            }
            Marshal.Copy(from, 0, _table.Start, length);
        }

        public void CopyTo(byte[] to, int length) {
            if (length < 0 || length > Length || length > to.Length) {
                throw new ArgumentOutOfRangeException("length", string.Format("length {0} must between (0, {1})", length, Math.Min(Length, to.Length)));
            }
            Marshal.Copy(_table.Start, to, 0, length);
        }

        /// <summary>
        /// Indexes count elements, not bytes, and are not range-checked: a uint index must stay
        /// below Length / 4, a ushort index below Length / 2.
        /// </summary>
        unsafe uint IValueAccessor<uint>.this[int index] {
            get { return _intAddress[index]; }
            set { _intAddress[index] = value; }
        }

        unsafe ushort IValueAccessor<ushort>.this[int index] {
            get { return _shortAddress[index]; }
            set { _shortAddress[index] = value; }
        }

        public unsafe byte this[int index] {
            get { return _byteAddress[index]; }
            set { _byteAddress[index] = value; }
        }

        /// <summary>
        /// The native block is disposed on every call, but the counter is decremented only once.
        /// </summary>
        public void Dispose() {
            _table.Dispose();
            if (!_disposed) {
                _disposed = true;
                Interlocked.Decrement(ref _allocationCounter);
            }
        }
    }
}
