/*
 * Two value types bundle what a transform is given: a stream type name, native data and a
 * ColorTable. TransformParam carries one stream pointer, and its constructors differ only in
 * whether _isSecondary or _adjustGain is set, the other staying false or 0. TransformParamTM
 * carries an array of vector pointers with index and offset tables. Arrays and the ColorTable are
 * references, so copies of either struct share them.
 */
namespace Alsaren.GraphTransform {
    using System;
    using Alsaren.ProcessUnits.DisplayLib;

    public struct TransformParam {
        public string _streamType;
        public IntPtr _stream;
        public ColorTable _colorTable;
        public bool _isSecondary;
        public double _adjustGain;

        public TransformParam(string type, IntPtr stream, ColorTable table) {
            _streamType = type;
            _stream = stream;
            _colorTable = table;
            _isSecondary = false;
            _adjustGain = 0;
        }

        public TransformParam(string type, IntPtr stream, ColorTable table, bool isSecondary) {
            _streamType = type;
            _stream = stream;
            _colorTable = table;
            _isSecondary = isSecondary;
            _adjustGain = 0;
        }

        public TransformParam(string type, IntPtr stream, ColorTable table, double adjustGain) {
            _streamType = type;
            _stream = stream;
            _colorTable = table;
            _isSecondary = false;
            _adjustGain = adjustGain;
        }
    }

    public struct TransformParamTM {
        public string _streamType;
        public IntPtr[] vectorTable;
        public int[] vectorIndexTable;
        public byte[] vectorOffsetTable;
        public ColorTable _colorTable;
        public int _sizeOfVector;

        /// <summary>
        /// Zero when no vector array was given, rather than throwing.
        /// </summary>
        public int TotalVectors {
            get { return vectorTable == null ? 0 : vectorTable.Length; }
        }

        /// <summary>
        /// Stores the arrays as passed, without checking that their lengths agree.
        /// </summary>
        public TransformParamTM(string type, IntPtr[] vectors, int sizeOfVector, int[] indexTable, byte[] offsetTable, ColorTable colorTable) {
            _streamType = type;
            vectorTable = vectors;
            _sizeOfVector = sizeOfVector;
            vectorIndexTable = indexTable;
            vectorOffsetTable = offsetTable;
            _colorTable = colorTable;
        }
    }
}
