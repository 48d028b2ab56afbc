/*
 * Byte slack before the anti-alias scratch buffer is reallocated smaller.
 */
namespace Alsaren.GraphTransform {
    public class Consts {
        public const int MemThreshold = 10240;
    }
}
