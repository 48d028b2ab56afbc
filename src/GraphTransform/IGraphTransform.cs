/*
 * Declares the contract for turning acquired scan streams into display pixels. Implementations
 * take settings through SetParameter, keyed by a RecordParams value and a mode string, and return
 * them through GetParameter. Each frame call then writes into a native destination buffer, using
 * the given row pitch and limited to a dirty rectangle. The variants cover two-stream duplex
 * mixes, color-only output, a single 2D frame, PMVI accumulation and time-motion lines. Instances
 * hold native resources, so the interface extends IDisposable.
 */
using System;

using Alsaren.DataManager.Utilities;
using Alsaren.DataManager.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
namespace Alsaren.GraphTransform
{
    public interface IGraphTransform : IDisposable
    {
        bool SetParameter(RecordParams param, string mode, object value);
        bool Initialize();
        bool InitializeTissueOnly();
        object GetParameter(RecordParams paramId, string mode);

        void TransformBFrameMix(TransformParam stream1, TransformParam stream2,
                                        int pitch, NativeArray destination, IntRect dirtyRect);

        void TransformBPPIFrame(TransformParam stream1, TransformParam stream2,
                                        int pitch, NativeArray destination, IntRect dirtyRect);

        void TransformColorFrameOnly(TransformParam stream1, TransformParam stream2,
                                        int pitch, NativeArray destination, IntRect dirtyRect);

        void Transform2DFrameOnly(TransformParam stream, int pitch,
                                      NativeArray destination, IntRect dirtyRect, IntPtr needleMask, bool doNeedleEnhance = false);

        void TransformPMVIFrameOnly(TransformParam stream, int pitch,
                                      NativeArray destination, IntRect dirtyRect);

        void TransformTimeMotionLines(TransformParamTM stream1, int pitch, IntPtr destination, int destinationWidth, IntPtr preLine, bool upDown = false);

        void TransformTimeMotionLinesMix(TransformParamTM stream1, TransformParamTM stream2,
                                        int pitch, IntPtr destination, int destinationWidth, bool upDown = false);

        void SetPMVIAccFirst(IntPtr stream, IntPtr outaccfirst, int width, int height);

        void GetPMVIAccFrame(IntPtr stream, int ColorIndex, IntPtr outacc);

        int GetPMVITimeIndex(IntPtr stream, int x, int y);
    }
}
