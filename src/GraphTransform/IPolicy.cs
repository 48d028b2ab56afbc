/*
 * Declares one interpolation over beam samples read through a raw byte pointer.
 */
using Alsaren.MathLib;

namespace Alsaren.GraphTransform
{
    public interface IPolicy
    {
        unsafe long Interpolation(byte* stream, uint wa, int vInc, int noBeams);
    }
}
