/*
 * Abstract base for scan-conversion components: it stores the ImagePP given to the constructor and
 * requires parameter get and set by RecordParams and mode string, plus Initialize. Dispose runs
 * the overridable OnDispose cleanup once.
 */
namespace Alsaren.GraphTransform {
    using Alsaren.DataManager.Process;
    using Alsaren.DataManager.Infrastructure;
    using DataManager.Utilities;
    using System;

    abstract class CScanConvertIF : IDisposable {

        public ImagePP ImagePPRes;

        public CScanConvertIF(ImagePP pRes) {
            ImagePPRes = pRes;
        }

        #region virtual method
        public abstract bool SetParameter(RecordParams parameter, string mode, object value);

        public abstract bool GetParameter(RecordParams parameter, string mode, out object value);

        public abstract bool Initialize();
        #endregion

        private bool _disposed;

        public void Dispose() {
            if (!_disposed) {
                OnDispose();
                _disposed = true;
            }
        }

        /// <summary>
        /// Override to release resources; the base does nothing.
        /// </summary>
        protected virtual void OnDispose() {

        }
    }
}
